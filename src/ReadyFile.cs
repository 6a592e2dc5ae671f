/*
 * Publishes a readiness JSON file so that a reader never sees it half written, deletes it, and
 * lets another process poll until the file reports success. Writes go to a per-process temp file
 * beside the target, which then replaces or becomes the target in one file-system step.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace SelnoRen.AiProxy
{
    // ---- readyfile 原子生成：写临时文件 + 原子移动；"存在且含 \"ok\":true" 才算就绪 ----
    internal static class ReadyFile
    {
        private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);

        public static bool TryWrite(string path, string json, out string error)
        {
            error = null;
            string full;
            try
            {
                full = Path.GetFullPath(path);
            }
            catch (Exception ex)
            {
                error = "ready-file 路径非法：" + ex.GetType().Name;
                return false;
            }
            // The process id in the temp name keeps two processes writing the same target from
            // sharing one temp file.
            string temp = full + ".tmp-" + Process.GetCurrentProcess().Id;
            try
            {
                string dir = Path.GetDirectoryName(full);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                File.WriteAllBytes(temp, Utf8NoBom.GetBytes(json));
                // File.Replace needs an existing target and File.Move needs a missing one, hence
                // the branch; no backup copy is kept.
                if (File.Exists(full))
                {
                    File.Replace(temp, full, null);
                }
                else
                {
                    File.Move(temp, full);
                }
                return true;
            }
            catch (Exception ex)
            {
                // Only the exception type name is reported, and the temp file is removed so a
                // failed write leaves nothing behind.
                error = "ready-file 写入失败：" + ex.GetType().Name;
                try
                {
                    if (File.Exists(temp))
                    {
                        File.Delete(temp);
                    }
                }
                catch (Exception)
                {
                }
                return false;
            }
        }

        public static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception)
            {
            }
        }

        // readyfile 存在且内容含 "ok":true
        public static bool ExistsOk(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return false;
                }
                string content = File.ReadAllText(path, Utf8NoBom);
                // Plain substring match with no whitespace allowed: {"ok":true} counts as ready,
                // {"ok": true} does not.
                return content.IndexOf("\"ok\":true", StringComparison.Ordinal) >= 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool WaitOk(string path, int timeoutMs)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                if (ExistsOk(path))
                {
                    return true;
                }
                Thread.Sleep(100);
            }
            // One last check after the deadline, so a timeoutMs of 0 still looks once.
            return ExistsOk(path);
        }
    }
}
