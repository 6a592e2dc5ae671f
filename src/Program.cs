/*
 * Starts the loopback proxy process and turns every startup outcome into a fixed exit code. Main
 * wraps Run so any unexpected exception becomes code 6. Run checks arguments, then the seat card,
 * then sets process-wide networking, takes the single-instance slot and starts the server, and
 * only after that writes the success ready file. Failure paths go through Fail, which tries to
 * record the reason in the ready file before returning the code. After startup the main thread
 * blocks on ShutdownEvent, which Ctrl+C, console close and parent death set, and then cleans up in
 * a fixed order.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SelnoRen.AiProxy
{
    // ai-proxy：本地 AI 注入代理。
    // 仅监听环回地址，零第三方依赖。席位卡从环境变量 ERP_AI_SEAT_KEY 读取（禁止走命令行）。
    // 单实例 + 就绪文件；退出码：0 正常 / 2 已有实例 / 3 参数错误 / 4 席位卡缺失或非法 / 5 监听失败 / 6 其他启动错误。
    internal static class Program
    {
        // 程序结束事件：Ctrl+C / 关窗口 / 父进程退出 / PowerShell 退出
        private static readonly ManualResetEvent ShutdownEvent = new ManualResetEvent(false);
        /// <summary>
        /// Assigned only after Start succeeds, so the ProcessExit handler has nothing to stop
        /// before then; StopQuietly accepts the null.
        /// </summary>
        private static ProxyServer _server;
        /// <summary>
        /// Set only after TryAcquire succeeds and disposed last in shutdown, so a new instance can
        /// take the slot only after this one has stopped listening.
        /// </summary>
        private static SingleInstance _instance;

        // —— Win32 控制台关闭事件（关窗口/退出 PowerShell 时系统只发这个，没有 Ctrl+C）——
        private delegate bool ConsoleCtrlDelegate(uint ctrlType);
        // 必须锁住委托引用，否则 GC 一回收，收到关窗口事件时会直接崩溃
        private static readonly ConsoleCtrlDelegate ConsoleCtrlHandlerDelegate = new ConsoleCtrlDelegate(OnConsoleCtrl);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetConsoleCtrlHandler(ConsoleCtrlDelegate handler, bool add);

        /// <summary>
        /// Only the exception type name is printed, not its message.
        /// </summary>
        private static int Main(string[] args)
        {
            // Main 自身不再抛异常——哪怕是环境级故障（读 env、构造路径），也必须走规定退出码
            try { return Run(args); }
            catch (Exception e)
            {
                WriteStderr("ai-proxy 启动失败：" + e.GetType().Name);
                return 6;
            }
        }

        private static int Run(string[] args)
        {
            // --help 优先：不碰就绪文件/单实例/监听，直接打印用法退出（否则会“静默起服务或假退出”）
            if (HasHelp(args)) { Console.WriteLine(ProxyOptions.Usage()); return 0; }

            // 失败路径要写的就绪文件先预读出来（哪怕参数是错的，也尽量知道写到哪）
            string readyFile = ProxyOptions.FindReadyFile(args);
            string error;

            // 参数优先校验：非法就绪文件路径不能吃掉 exit 3
            ProxyOptions options = ProxyOptions.Parse(args, out error);
            // A null readyFile (no --ready-file given) makes Fail skip the file write and only
            // print to stderr.
            if (options == null) { return Fail(readyFile, "参数错误：" + error, 3); }

            // 席位卡：环境变量优先（禁止走命令行）
            string apiKey = ReadSeatCard(out error);
            // From here on the validated absolute path in options.ReadyFile is used instead of the
            // raw pre-scan value.
            if (apiKey == null) { return Fail(options.ReadyFile, error, 4); }

            // ServicePointManager settings are process-wide and affect upstream connections opened
            // later, so they are applied before the server exists.
            ConfigureRuntime();
            var log = new ProxyLog(AppDomain.CurrentDomain.BaseDirectory);

            // 原子地区分“自己启动的”和“借用进程就绪文件”
            SingleInstance single;
            if (!SingleInstance.TryAcquire(options.ReadyFile, out single, out error))
            {
                // 已有实例存活（也覆盖“存活但正在写就绪文件”的瞬态；本进程未绑定 _instance，退出不会删对方就绪文件）
                bool otherReady = ReadyFile.WaitOk(options.ReadyFile, 1500);
                // If the other instance does not report ready within 1500 ms, this process records
                // the acquisition error in the ready file; exit code 2 is returned either way.
                if (!otherReady)
                {
                    string ignore;
                    ReadyFile.TryWrite(options.ReadyFile, Json.ReadyFail(error), out ignore); // 失败时写明原因
                }
                WriteStderr(error);
                return 2;
            }
            _instance = single;
            ReadyFile.TryDelete(options.ReadyFile); // 只删旧就绪文件（持有排他锁，不会误伤）

            var server = new ProxyServer(options, apiKey, log);
            // A failed bind or listen becomes exit 5 with the socket error code in the message.
            try { server.Start(); }
            catch (Exception ex) { return Fail(options.ReadyFile, DescribeListenError(options, ex), 5); }
            _server = server; // 刚起还没可用时，关窗口兜底也要能清理

            // —— 就绪文件 ReadyOk（上游 origin；绝不写卡；必须带 pid 字段）——
            string writeError;
            // server.Port is used rather than options.Port because --port 0 asks the OS for a free
            // port, and only the server knows which one it got.
            string ready = Json.ReadyOk(server.Port, Process.GetCurrentProcess().Id, options.Upstream);
            if (!ReadyFile.TryWrite(options.ReadyFile, ready, out writeError))
            {
                StopQuietly(server); // 自己监听的端口，立刻释放，不能让进程卡在 ShutdownEvent 占着端口
                WriteStderr(writeError);
                return 6;
            }
            // This stdout line appears only after the ready file has been written.
            Console.WriteLine("ai-proxy ready: http://" + options.Host + ":" + server.Port + " -> " + options.Upstream);

            // —— 父进程死亡监视（前端父进程死了子代理要赶紧退）——
            ParentWatcher parent = null;
            try { parent = ParentWatcher.Start(() => ShutdownEvent.Set()); }
            catch (Exception) { /* 句柄拿不到就算了，关窗口/Ctrl+C/进程退出仍兜底 */ }

            // —— 退出触发器：都只做一件事——通知主线程去清理 ——
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; ShutdownEvent.Set(); };
            try { SetConsoleCtrlHandler(ConsoleCtrlHandlerDelegate, true); }
            catch (Exception) { /* 没控制台也没关系 */ }
            // Covers exits that never return from WaitOne, so the listening port is still
            // released.
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => StopQuietly(_server);

            // Blocks until one of the triggers above (or the parent watcher) signals.
            ShutdownEvent.WaitOne();

            // 停接收不等于清理干净：在途请求可能仍在处理，等它们结束再退
            if (parent != null) { try { parent.Dispose(); } catch (Exception) { } }
            // Stop first ends accepting, then WaitIdle gives in-flight requests up to 3000 ms;
            // exit code 0 is returned even if that wait runs out.
            try { server.Stop(); } catch (Exception) { }
            try { server.WaitIdle(3000); } catch (Exception) { }
            try { if (_instance != null) _instance.Dispose(); } catch (Exception) { }
            return 0;
        }

        /// <summary>异常路径兜底停止：判空后停止，吞掉停止时的异常。</summary>
        private static void StopQuietly(ProxyServer server)
        {
            try { if (server != null) server.Stop(); } catch (Exception) { }
        }

        /// <summary>识别 --help / -h（忽略大小写）。</summary>
        private static bool HasHelp(string[] args)
        {
            if (args == null) return false;
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                if (a == null) continue;
                // Matches at any position and in any case, so "-H" or "--HELP" also prints usage.
                if (string.Equals(a, "--help", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(a, "-h", StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>席位卡解析：仅当 env 不存在/trim 后为空/长度&gt;4096/含控制字符或空白 时返回 null。</summary>
        private static string ReadSeatCard(out string error)
        {
            error = null;
            string raw;
            try { raw = Environment.GetEnvironmentVariable("ERP_AI_SEAT_KEY"); }
            catch (Exception e) { error = "读取环境变量 ERP_AI_SEAT_KEY 失败：" + e.GetType().Name; return null; }
            if (raw == null) { error = "未配置 AI 席位卡：环境变量 ERP_AI_SEAT_KEY 不存在"; return null; }
            // Surrounding whitespace is tolerated: a value of " abc \n" becomes "abc". Error
            // messages name the cause but never include the value.
            string seat = raw.Trim();
            if (seat.Length == 0) { error = "未配置 AI 席位卡：环境变量 ERP_AI_SEAT_KEY 为空"; return null; }
            if (seat.Length > 4096) { error = "AI 席位卡格式非法：长度超过 4096 字符"; return null; }
            for (int i = 0; i < seat.Length; i++)
            {
                char ch = seat[i];
                // Rejects exactly five characters (CR, LF, NUL, space, tab) anywhere inside the
                // trimmed value.
                if (ch == '\r' || ch == '\n' || ch == '\0' || ch == ' ' || ch == '\t')
                { error = "AI 席位卡格式非法：包含空白或控制字符"; return null; }
            }
            return seat;
        }

        /// <summary>启动后改进程级策略：TLS12、上游连接池（默认 2 条会把本地并发堵死）、Expect100 关闭、线程池下限。</summary>
        private static void ConfigureRuntime()
        {
            try
            {
                try
                {
                    // If the combined flags throw, the fallback sets TLS 1.2 alone; if that also
                    // fails, the runtime default stays.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                }
                catch (Exception) { try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch (Exception) { } }
                // Allows up to 64 concurrent connections per upstream endpoint.
                ServicePointManager.DefaultConnectionLimit = 64;
                ServicePointManager.Expect100Continue = false;
                ServicePointManager.UseNagleAlgorithm = false;
            }
            catch (Exception) { }
            try
            {
                int workers, io;
                ThreadPool.GetMinThreads(out workers, out io);
                // Only raises the minimums: a current minimum of 8 becomes 32, while 64 stays 64.
                ThreadPool.SetMinThreads(Math.Max(workers, 32), Math.Max(io, 32));
            }
            catch (Exception) { }
        }

        /// <summary>监听失败信息：host/端口 + SocketException 错误码/异常类型名（不带卡，无敏感）。</summary>
        private static string DescribeListenError(ProxyOptions options, Exception ex)
        {
            var se = ex as SocketException;
            // A SocketException gives its enum name, for example AddressAlreadyInUse; any other
            // exception gives its type name. options.Port is shown, so a system-assigned port
            // appears as 0.
            string code = se != null ? se.SocketErrorCode.ToString() : ex.GetType().Name;
            return "监听 " + options.Host + ":" + options.Port + " 失败：" + code;
        }

        /// <summary>规定退出码：退出前尽量写失败行就绪文件。</summary>
        private static int Fail(string readyFile, string message, int exitCode)
        {
            // A failed write is ignored, so the exit code is always returned.
            if (!string.IsNullOrEmpty(readyFile))
            {
                string ignore;
                ReadyFile.TryWrite(readyFile, Json.ReadyFail(message), out ignore); // 写不出就安静，退出码照常
            }
            WriteStderr(message);
            return exitCode;
        }

        private static void WriteStderr(string message)
        {
            try { Console.Error.WriteLine("[ai-proxy] " + message); } catch (Exception) { }
        }

        /// <summary>Ctrl+C / 关窗口 / 退出 PowerShell：尽量快地退场。</summary>
        private static bool OnConsoleCtrl(uint ctrlType)
        {
            // Returning true reports the event as handled; the real cleanup happens on the main
            // thread after WaitOne returns.
            ShutdownEvent.Set();
            return true;
        }
    }
}
