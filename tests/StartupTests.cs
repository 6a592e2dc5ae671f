/*
 * Starts the built proxy assembly under mono as a separate process and checks its startup contract
 * from outside: exit codes, the ready file's JSON, the first stdout line, single-instance locking,
 * Ctrl+C handling through a pseudo-terminal, and shutdown when the parent exits. Each test
 * instance gets its own temporary folder, and ProxyArgs passes that folder's ready.json path, so
 * tests never share a ready file or its lock. Launch controls the seat-key environment variable,
 * while RunToExit and ReadyPid read results back from the child. Dispose removes the folder
 * afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace SelnoRen.AiProxy.Tests
{
    // 以用户的方式运行构建出的 ai-proxy.exe（mono）
    public class StartupTests : IDisposable
    {
        /// <summary>
        /// Seat key handed to the child through the environment; the good-start test asserts it
        /// never appears in stdout or the ready file.
        /// </summary>
        private const string Key = "sk-startup-secret-42";
        /// <summary>
        /// xUnit builds a new instance per test, so this GUID-named folder gives every test a
        /// separate ready file.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "ai-proxy-start-" + Guid.NewGuid().ToString("N"));
        private readonly string _ready;

        public StartupTests()
        {
            Directory.CreateDirectory(_dir);
            _ready = Path.Combine(_dir, "ready.json");
        }

        public void Dispose()
        {
            // Delete errors are swallowed so cleanup never fails a test.
            try { Directory.Delete(_dir, true); } catch (Exception) { }
        }

        /// <summary>
        /// The proxy runs from the same assembly file the tests reference, passed to mono as its
        /// first argument.
        /// </summary>
        private static string Exe { get { return typeof(ProxyServer).Assembly.Location; } }

        private static Process Launch(string file, string arguments, string key)
        {
            ProcessStartInfo psi = new ProcessStartInfo(file, arguments);
            psi.UseShellExecute = false;
            psi.RedirectStandardInput = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            // The inherited value is removed first so a key from the test runner's own environment
            // never leaks in; a null key therefore leaves the variable absent.
            psi.EnvironmentVariables.Remove("ERP_AI_SEAT_KEY");
            if (key != null) psi.EnvironmentVariables["ERP_AI_SEAT_KEY"] = key;
            return Process.Start(psi);
        }

        private string ProxyArgs(string extra)
        {
            return "\"" + Exe + "\" --upstream http://127.0.0.1:9 --ready-file \"" + _ready + "\" " + extra;
        }

        private int ReadyPid()
        {
            string ready = File.ReadAllText(_ready);
            // Takes the text after "pid": up to the next comma; for
            // {"ok":true,"port":5000,"pid":1234,"upstream":...} that gives 1234.
            return int.Parse(ready.Substring(ready.IndexOf("\"pid\":", StringComparison.Ordinal) + 6).Split(',')[0]);
        }

        // /proc/<pid>/status 的 SigCgt 掩码里 SIGINT（2）是第 1 位
        private static bool CatchesSigint(string status)
        {
            foreach (string line in File.ReadAllLines(status))
            {
                if (line.StartsWith("SigCgt:", StringComparison.Ordinal))
                {
                    // Substring(7) drops the "SigCgt:" prefix and the rest parses as hex; a mask
                    // of 0000000000004002 gives 0x4002 & 2 = 2, so true.
                    return (Convert.ToUInt64(line.Substring(7).Trim(), 16) & 2UL) != 0;
                }
            }
            // A status file with no SigCgt line counts as not catching.
            return false;
        }

        private int RunToExit(string extra, string key)
        {
            using (Process p = Launch("mono", ProxyArgs(extra), key))
            {
                // The 20-second bound turns a hanging child into a failed assertion instead of a
                // stuck test run.
                Assert.True(p.WaitForExit(20000));
                return p.ExitCode;
            }
        }

        [Fact]
        public void HelpPrintsUsageAndWritesNothing()
        {
            using (Process p = Launch("mono", ProxyArgs("--help"), Key))
            {
                // Stdout is read to the end before waiting, so a full output pipe cannot stall the
                // child before it exits.
                string output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(20000));
                Assert.Equal(0, p.ExitCode);
                Assert.Contains("--stream-mode", output);
            }
            // Help must exit without writing any ready file, not even a failure one.
            Assert.False(File.Exists(_ready));
        }

        [Fact]
        public void GoodStartWritesReadyFileWithoutTheKey()
        {
            using (Process p = Launch("mono", ProxyArgs("--port 0"), Key))
            {
                try
                {
                    // Blocks until the child's first stdout line; the ready file is read right
                    // after, so it is expected to exist by the time that line appears.
                    string line = p.StandardOutput.ReadLine();
                    string ready = File.ReadAllText(_ready);
                    // Port 0 lets the OS pick a free port, so the pattern only requires a nonzero
                    // number; the pid must equal the launched process id because mono is started
                    // directly.
                    Assert.Matches("^\\{\"ok\":true,\"port\":[1-9][0-9]*,\"pid\":" + p.Id + ",\"upstream\":\"http://127.0.0.1:9\"\\}$", ready);
                    // Splitting on ':' and ',' gives "{\"ok\"", "true", "\"port\"", then the port
                    // digits at index 3.
                    string port = ready.Split(':', ',')[3];
                    Assert.Equal("ai-proxy ready: http://127.0.0.1:" + port + " -> http://127.0.0.1:9", line);
                    Assert.DoesNotContain(Key, line + ready);
                }
                finally
                {
                    // A good start keeps serving, so the child is killed in finally or it would
                    // outlive the test.
                    p.Kill();
                }
            }
        }

        /// <summary>
        /// Exit 3 covers rejected arguments and 4 an unusable key; in every case an ok:false ready
        /// file must still be written.
        /// </summary>
        [Theory]
        [InlineData("--bogus 1", null, 3)]
        [InlineData("--upstream \"\"", null, 3)]
        [InlineData("--host 0.0.0.0", null, 3)]
        [InlineData("--port 70000", null, 3)]
        [InlineData("--stream-mode fast", null, 3)]
        [InlineData("", "MISSING", 4)]
        [InlineData("", "  ", 4)]
        [InlineData("", "sk with space", 4)]
        public void StartFailureWritesFailLineAndExitCode(string extra, string key, int expected)
        {
            // "MISSING" means no variable at all (null to Launch), a null in the data means the
            // valid Key, and any other string is set as given.
            Assert.Equal(expected, RunToExit(extra, key == "MISSING" ? null : key ?? Key));
            string ready = File.ReadAllText(_ready);
            Assert.StartsWith("{\"ok\":false,\"error\":\"", ready);
        }

        [Fact]
        public void PortInUseExitsFive()
        {
            TcpListener taken = new TcpListener(IPAddress.Loopback, 0);
            taken.Start();
            try
            {
                // The listener holds the loopback port for the whole run, so the proxy's bind to
                // it must fail with exit 5 and name the socket error in the ready file.
                Assert.Equal(5, RunToExit("--port " + ((IPEndPoint)taken.LocalEndpoint).Port, Key));
                Assert.Contains("AddressAlreadyInUse", File.ReadAllText(_ready));
            }
            finally
            {
                taken.Stop();
            }
        }

        [Fact]
        public void UnwritableReadyFileExitsSix()
        {
            // A plain file sits where the nested path's folder would be, so that path cannot be
            // written, which must give exit 6.
            File.WriteAllText(_ready, "a file, not a folder");
            Assert.Equal(6, RunToExit("--ready-file \"" + _ready + "/ready.json\"", Key));
        }

        // Mono 的命名互斥量只在同一进程的线程之间互斥：用第二个线程代替第二个进程
        [Fact]
        public void SecondInstanceForTheSameReadyFileIsRefused()
        {
            SingleInstance first;
            string error;
            Assert.True(SingleInstance.TryAcquire(_ready, out first, out error));
            try
            {
                // With the default scope the lock is per ready-file path: the same path is refused
                // and a different one is granted.
                Assert.False(AcquireOnOtherThread(_ready));
                Assert.True(AcquireOnOtherThread(_ready + ".other"));
                // Under the global scope one holder refuses even a different path.
                Environment.SetEnvironmentVariable("SELNOREN_AI_PROXY_INSTANCE_SCOPE", "global");
                SingleInstance global;
                Assert.True(SingleInstance.TryAcquire(_ready, out global, out error));
                Assert.False(AcquireOnOtherThread(_ready + ".other"));
                global.Dispose();
            }
            finally
            {
                // Cleared in finally because environment variables are process-wide and would leak
                // into later tests.
                Environment.SetEnvironmentVariable("SELNOREN_AI_PROXY_INSTANCE_SCOPE", null);
                first.Dispose();
            }
        }

        private static bool AcquireOnOtherThread(string readyFile)
        {
            bool acquired = false;
            // The lock is tried on a fresh thread and the result read after Join; a granted lock
            // is released at once so it never blocks the caller's later attempts.
            Thread t = new Thread(delegate()
            {
                SingleInstance single;
                string error;
                acquired = SingleInstance.TryAcquire(readyFile, out single, out error);
                if (acquired) single.Dispose();
            });
            t.Start();
            t.Join();
            return acquired;
        }

        // Mono 只在有终端时把 Ctrl+C 交给 CancelKeyPress：用 script 给它一个 pty。
        // 注册 CancelKeyPress 时 Mono 的控制台驱动会发光标位置查询（ESC[6n）并等回答：像终端一样答上，再按 ^C
        [Fact]
        public void CtrlCStopsAndExitsZero()
        {
            // exec：^C 只交给 mono（dash 不 exec 时自己也收到 SIGINT，退出码变成 130）；TERM 取用户终端的常见值
            string command = "exec env TERM=xterm mono " + ProxyArgs("").Replace("\"", "'");
            // script -qefc runs the command under a new pseudo-terminal, discards the typescript
            // to /dev/null and, through -e, returns the child's exit code; double quotes became
            // single ones so the command nests inside this double-quoted argument.
            using (Process p = Launch("script", "-qefc \"" + command + "\" /dev/null", Key))
            {
                StringBuilder screen = new StringBuilder();
                // Output is drained character by character on a background thread because the
                // query carries no newline, so ReadLine would not return; the buffer is locked
                // since the test thread polls it.
                Thread reader = new Thread(delegate()
                {
                    int c;
                    while ((c = p.StandardOutput.Read()) >= 0) { lock (screen) { screen.Append((char)c); } }
                });
                reader.IsBackground = true;
                reader.Start();
                Stopwatch sw = Stopwatch.StartNew();
                while (!screen.ToString().Contains("\u001b[6n") && sw.ElapsedMilliseconds < 20000) Thread.Sleep(50);
                // When the query shows up, the proxy must already have written an ok ready file.
                Assert.True(ReadyFile.ExistsOk(_ready));
                // Answers with a cursor position report of row 1, column 1 so the console driver
                // stops waiting.
                p.StandardInput.Write("\u001b[1;1R");
                p.StandardInput.Flush();
                // ^C 只在 Mono 装好 SIGINT 处理之后才发（之前发会直接杀掉进程，退出码 130）
                string status = "/proc/" + ReadyPid() + "/status";
                while (!CatchesSigint(status) && sw.ElapsedMilliseconds < 20000) Thread.Sleep(50);
                // Sends ^C every 300 ms, at most 30 times (about 9 seconds), and stops as soon as
                // the process has exited.
                for (int i = 0; i < 30 && !p.WaitForExit(300); i++)
                {
                    p.StandardInput.Write("\u0003");
                    p.StandardInput.Flush();
                }
                Assert.True(p.HasExited);
                // Thanks to script -e this exit code is mono's own.
                Assert.Equal(0, p.ExitCode);
            }
            Assert.True(AcquireOnOtherThread(_ready)); // 锁已释放
        }

        [Fact]
        public void ParentExitStopsTheProxy()
        {
            // sh 是 ai-proxy 的父进程；关掉 sh 的 stdin，sh 就退出
            using (Process sh = Launch("sh", "-c 'mono " + ProxyArgs("").Replace("\"", "") + " >/dev/null 2>&1 & read line'", Key))
            {
                // The ready file's pid is the backgrounded mono process, not sh.
                Assert.True(ReadyFile.WaitOk(_ready, 20000));
                int pid = ReadyPid();
                Assert.True(Directory.Exists("/proc/" + pid));
                // Closing stdin ends sh's read, so sh exits; the proxy must then stop by itself
                // within 10 seconds, seen as its /proc entry vanishing.
                sh.StandardInput.Close();
                Assert.True(sh.WaitForExit(10000));
                Stopwatch sw = Stopwatch.StartNew();
                while (Directory.Exists("/proc/" + pid) && sw.ElapsedMilliseconds < 10000) Thread.Sleep(100);
                Assert.False(Directory.Exists("/proc/" + pid));
            }
        }
    }
}
