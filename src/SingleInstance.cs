/*
 * Holds a named mutex for as long as the proxy runs, so only one process serves a given ready
 * file. TryAcquire builds the name once, either from an environment override or from a hash of the
 * ready-file path. It then takes the mutex without waiting, and Dispose releases and closes it. A
 * failed acquire returns false with an error message instead of throwing.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace SelnoRen.AiProxy
{
    // ---- 单实例锁：用 Local\ 命名互斥量保证一份 readyfile 严格对应一个代理进程 ----
    internal sealed class SingleInstance : IDisposable
    {
        private const string ScopeEnvName = "SELNOREN_AI_PROXY_INSTANCE_SCOPE";
        private Mutex _mutex;
        private bool _owned;

        private SingleInstance()
        {
        }

        public static bool TryAcquire(string readyFile, out SingleInstance instance, out string error)
        {
            instance = null;
            error = null;

            // 1) 命名：默认按 readyfile 路径哈希分命名空间；显式 global = 固定名称只有一份
            string name;
            try
            {
                string scope = null;
                try
                {
                    scope = Environment.GetEnvironmentVariable(ScopeEnvName);
                }
                catch (Exception)
                {
                }
                // Only the word global, trimmed and in any letter case, selects the shared fixed
                // name; any other value falls back to the per-path name.
                if (scope != null && scope.Trim().Equals("global", StringComparison.OrdinalIgnoreCase))
                {
                    name = @"Local\SelnoRenAiProxy_Global";
                }
                else
                {
                    string full;
                    try
                    {
                        full = Path.GetFullPath(readyFile);
                    }
                    catch (Exception)
                    {
                        full = readyFile;
                    }
                    // Lowercasing makes C:\Run\Ready.json and c:\run\ready.json share one lock;
                    // the first 20 hex digits (80 bits) of the SHA-256 form the name.
                    string normalized = full.Trim().ToLowerInvariant();
                    string hash = Sha256Hex(Encoding.UTF8.GetBytes(normalized));
                    name = @"Local\SelnoRenAiProxy_" + hash.Substring(0, 20);
                }
            }
            catch (Exception ex)
            {
                error = "单实例锁名称生成失败：" + ex.GetType().Name;
                return false;
            }

            // 2) 创建/打开命名互斥量并尝试取得
            Mutex mutex = null;
            try
            {
                // initiallyOwned is false, so ownership comes only from the zero-timeout WaitOne
                // and a busy lock is reported at once instead of blocking.
                mutex = new Mutex(false, name);
                bool gotIt;
                try
                {
                    gotIt = mutex.WaitOne(0, false);
                }
                catch (AbandonedMutexException)
                {
                    // When this exception is raised, the calling thread already owns the abandoned
                    // mutex, so treating it as acquired matches the actual state.
                    gotIt = true; // 上一个持有者没干净释放也视为取得
                }
                if (!gotIt)
                {
                    mutex.Dispose();
                    error = "已有 ai-proxy 实例在运行（单实例锁被占用：" + name + "）";
                    return false;
                }
                instance = new SingleInstance();
                instance._mutex = mutex;
                instance._owned = true;
                return true;
            }
            catch (Exception ex)
            {
                if (mutex != null)
                {
                    try { mutex.Dispose(); } catch (Exception) { }
                }
                error = "单实例锁创建失败：" + ex.GetType().Name;
                return false;
            }
        }

        /// <summary>
        /// Lowercase hex, two digits per byte, giving 64 characters for a SHA-256 hash.
        /// </summary>
        private static string Sha256Hex(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(data);
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                for (int i = 0; i < hash.Length; i++)
                {
                    sb.Append(hash[i].ToString("x2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Clears the field first, so a second call returns early. ReleaseMutex must run on the
        /// thread that acquired the mutex; if it throws, the error is ignored and the handle is
        /// still closed.
        /// </summary>
        public void Dispose()
        {
            Mutex mutex = _mutex;
            _mutex = null;
            if (mutex == null)
            {
                return;
            }
            try
            {
                if (_owned)
                {
                    mutex.ReleaseMutex(); // 显式释放：系统同样会在进程退出时回收
                    _owned = false;
                }
            }
            catch (Exception)
            {
            }
            try
            {
                mutex.Dispose();
            }
            catch (Exception)
            {
            }
        }
    }
}
