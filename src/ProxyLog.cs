/*
 * Appends one tab-separated line per proxied request to a daily file under data\logs below a base
 * directory. The constructor fixes the directory once. Request builds the whole line outside the
 * lock, then does directory creation and the open-append-close step under a per-instance lock, so
 * concurrent requests in this process never interleave bytes. The file name comes from the local
 * date at the moment each line is written, so lines after midnight go to a new file. Every failure
 * inside Request is swallowed.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace SelnoRen.AiProxy
{
    /// <summary>
    /// 代理侧日志：每次请求结果追加写到 data\logs\ai-proxy-&lt;yyyyMMdd&gt;.log。
    /// 日志只含状态/时延/字节数/上游主机/事件，绝不含卡。写日志失败一律忽略（绝不连带请求失败）。UTF-8 无 BOM，追加写 FileShare 全开。
    /// </summary>
    internal sealed class ProxyLog
    {
        private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);

        private readonly string _directory;
        private readonly object _lock = new object();

        /// <param name="baseDirectory">日志根目录（一般是代理进程目录）；日志写到 &lt;baseDirectory&gt;\data\logs。</param>
        public ProxyLog(string baseDirectory)
        {
            // A null or empty argument falls back to the application base directory.
            string root = string.IsNullOrEmpty(baseDirectory) ? AppDomain.CurrentDomain.BaseDirectory : baseDirectory;
            _directory = Path.Combine(root, "data", "logs");
        }

        /// <summary>日志目录绝对路径（供外部/测试读取）。</summary>
        public string DirectoryPath { get { return _directory; } }

        /// <summary>追加一行请求日志。upstreamHost 为空时记为 "-"，logEvent 为空时记为 "unknown"。</summary>
        public void Request(int status, long elapsedMs, long inBytes, long outBytes,
                            string upstreamHost, string logEvent, int eventCount)
        {
            try
            {
                DateTime now = DateTime.Now;
                string evt = string.IsNullOrEmpty(logEvent) ? "unknown" : logEvent;
                // 分类首段：local / sse / direct
                string mode = "local";
                // Ordinal, case-sensitive prefix test: "sse..." gives sse, "direct..." gives
                // direct, and anything else, including "unknown" or "SSE...", gives local.
                if (evt.StartsWith("sse", StringComparison.Ordinal)) { mode = "sse"; }
                else if (evt.StartsWith("direct", StringComparison.Ordinal)) { mode = "direct"; }

                StringBuilder sb = new StringBuilder(200);
                // Local time with milliseconds and UTC offset, formatted with the invariant
                // culture so the layout does not depend on machine settings.
                sb.Append(now.ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz", CultureInfo.InvariantCulture));
                sb.Append("\tstatus=").Append(status.ToString(CultureInfo.InvariantCulture));
                sb.Append("\tt=").Append(elapsedMs.ToString(CultureInfo.InvariantCulture)).Append("ms");
                sb.Append("\tin=").Append(inBytes.ToString(CultureInfo.InvariantCulture)).Append("B");
                sb.Append("\tout=").Append(outBytes.ToString(CultureInfo.InvariantCulture)).Append("B");
                sb.Append("\tup=").Append(string.IsNullOrEmpty(upstreamHost) ? "-" : upstreamHost);
                sb.Append("\tmode=").Append(mode);
                sb.Append("\tevt=").Append(evt);
                sb.Append("\tevents=").Append(eventCount.ToString(CultureInfo.InvariantCulture));
                // CRLF is written on every platform.
                sb.Append("\r\n");

                byte[] bytes = Utf8NoBom.GetBytes(sb.ToString());
                // Uses the same `now` as the timestamp, so a line always lands in the file for its
                // own date.
                string path = Path.Combine(_directory, "ai-proxy-" + now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log");

                lock (_lock)
                {
                    // Created lazily and recreated if someone deletes the directory between
                    // writes.
                    if (!Directory.Exists(_directory)) { Directory.CreateDirectory(_directory); }
                    // The file is opened and closed for each line; the share flags let other
                    // readers and writers open it, and let it be deleted or rotated, while a line
                    // is being written.
                    using (FileStream fs = new FileStream(path, FileMode.Append, FileAccess.Write,
                        FileShare.Read | FileShare.Write | FileShare.Delete))
                    {
                        fs.Write(bytes, 0, bytes.Length);
                        fs.Flush();
                    }
                }
            }
            catch (Exception)
            {
                // 绝不连带请求失败
            }
        }
    }
}
