/*
 * Watches the process that launched this one and calls a callback once when it exits. Start
 * resolves the parent PID (NtQueryInformationProcess on Windows, /proc/self/stat elsewhere), opens
 * it as a Process and starts a background thread that polls it until it exits or Dispose signals
 * _stop.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace SelnoRen.AiProxy
{
    // ---- 父进程监视：启动本代理的进程（前端）退出后通知一次 ----
    internal sealed class ParentWatcher : IDisposable
    {
        // Mono 下对非子进程 WaitForExit 会立即返回，所以按固定间隔轮询 HasExited
        private const int PollIntervalMs = 500;

        private readonly Process _parent;
        private readonly Action _onParentExit;
        private readonly ManualResetEvent _stop = new ManualResetEvent(false);

        private ParentWatcher(Process parent, Action onParentExit)
        {
            _parent = parent;
            _onParentExit = onParentExit;
        }

        /// <summary>找不到父进程时抛异常（调用方吞掉，靠 Ctrl+C / 关窗口兜底）。</summary>
        public static ParentWatcher Start(Action onParentExit)
        {
            // Any platform other than Win32NT is read through /proc.
            int parentPid = Environment.OSVersion.Platform == PlatformID.Win32NT ? WindowsParentPid() : ProcParentPid();
            if (parentPid <= 0) throw new InvalidOperationException("找不到父进程");
            Process parent = Process.GetProcessById(parentPid); // 已经退出则抛 ArgumentException
            ParentWatcher watcher = new ParentWatcher(parent, onParentExit);
            Thread thread = new Thread(watcher.Run);
            thread.IsBackground = true;
            thread.Name = "ai-proxy-parent-watch";
            thread.Start();
            return watcher;
        }

        private void Run()
        {
            // WaitOne returns true only after Dispose sets _stop, ending the loop without a
            // callback; a timeout means another poll.
            while (!_stop.WaitOne(PollIntervalMs))
            {
                bool exited;
                try { exited = _parent.HasExited; }
                catch (Exception) { exited = true; }
                if (exited)
                {
                    // Runs on the watcher thread, not the caller's, and at most once because the
                    // thread returns right after.
                    _onParentExit();
                    return;
                }
            }
        }

        public void Dispose()
        {
            // Only stops the polling; a callback already running is not waited for.
            _stop.Set();
        }

        // /proc/self/stat："pid (comm) state ppid ..."；comm 里可能有空格和括号，从最后一个 ')' 之后数
        private static int ProcParentPid()
        {
            string stat = File.ReadAllText("/proc/self/stat");
            // For '123 (a) b) S 45 ...', the text after the last ')' splits into S, 45, ..., so
            // fields[1] is the parent PID 45.
            string[] fields = stat.Substring(stat.LastIndexOf(')') + 1).Trim().Split(' ');
            return int.Parse(fields[1], System.Globalization.CultureInfo.InvariantCulture);
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct ProcessBasicInformation
        {
            public IntPtr ExitStatus;
            public IntPtr PebBaseAddress;
            public IntPtr AffinityMask;
            public IntPtr BasePriority;
            public IntPtr UniqueProcessId;
            public IntPtr InheritedFromUniqueProcessId;
        }

        [DllImport("ntdll.dll")]
        private static extern int NtQueryInformationProcess(IntPtr processHandle, int processInformationClass,
            ref ProcessBasicInformation processInformation, int processInformationLength, out int returnLength);

        private static int WindowsParentPid()
        {
            ProcessBasicInformation info = new ProcessBasicInformation();
            int returned;
            // Information class 0 requests this basic-information struct; any nonzero status is
            // treated as failure.
            int status = NtQueryInformationProcess(Process.GetCurrentProcess().Handle, 0, ref info,
                Marshal.SizeOf(typeof(ProcessBasicInformation)), out returned);
            if (status != 0) throw new InvalidOperationException("NtQueryInformationProcess 失败：" + status);
            return info.InheritedFromUniqueProcessId.ToInt32();
        }
    }
}
