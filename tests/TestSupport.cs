/*
 * Shared helpers for in-process proxy tests: one lazily started gateway stub serving as upstream,
 * ProxyHost, which parses arguments and starts a ProxyServer against it with a temporary folder
 * for its ready file and logs, and RawResponse, which speaks raw HTTP over a TCP socket and splits
 * the reply into status, headers and body. A typical test builds a ProxyHost with Upstream.Url,
 * sends requests through Send or PostJson, and polls WaitForLog for the matching log line.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SelnoRen.AiProxy.Stubs;
using Xunit;

// 环境变量（超时、单实例范围）是进程级的：测试串行跑
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelnoRen.AiProxy.Tests
{
    // 进程内的上游替身，整个测试运行共用一个
    internal static class Upstream
    {
        /// <summary>
        /// The stub is built with this key and ProxyHost hands the same key to each ProxyServer, so
        /// proxied requests match what the stub expects.
        /// </summary>
        public const string Key = "sk-test-seat-0001";
        private static GatewayStub _stub;

        public static string Url
        {
            get
            {
                // Created on first access and kept for the whole run, so every test shares one
                // stub and port.
                if (_stub == null)
                {
                    _stub = new GatewayStub(Key);
                    _stub.Start(0);
                }
                return "http://127.0.0.1:" + _stub.Port;
            }
        }

        // 一个刚关掉的端口：连上去必然被拒
        public static string ClosedUrl()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            // The port is chosen by the OS at bind time and released here before the URL is
            // returned.
            l.Stop();
            return "http://127.0.0.1:" + port;
        }
    }

    // 按 Program 的拼法起一个 ProxyServer：ProxyOptions.Parse → ProxyServer(options, card, ProxyLog)
    internal sealed class ProxyHost : IDisposable
    {
        private readonly ProxyServer _server;
        private readonly string _dir;

        public ProxyHost(string upstream, params string[] extraArgs)
        {
            // One-second stream timeouts keep timeout tests short; they are set before the server
            // is built.
            Environment.SetEnvironmentVariable("SELNOREN_AI_PROXY_STREAM_FIRST_EVENT_TIMEOUT_MS", "1000");
            Environment.SetEnvironmentVariable("SELNOREN_AI_PROXY_STREAM_IDLE_TIMEOUT_MS", "1000");
            _dir = Path.Combine(Path.GetTempPath(), "ai-proxy-test-" + Guid.NewGuid().ToString("N"));
            // The four fixed arguments come first and the extras are copied in from index 4, so
            // extras {"--port","0"} give six arguments.
            string[] args = new string[4 + extraArgs.Length];
            args[0] = "--upstream";
            args[1] = upstream;
            args[2] = "--ready-file";
            args[3] = Path.Combine(_dir, "ready.json");
            extraArgs.CopyTo(args, 4);
            string error;
            ProxyOptions options = ProxyOptions.Parse(args, out error);
            // On a parse failure the assertion message is the parser's error text.
            Assert.True(options != null, error);
            // The log writes into the same temporary folder as the ready file, which is where
            // WaitForLog looks under data/logs.
            _server = new ProxyServer(options, Upstream.Key, new ProxyLog(_dir));
            _server.Start();
        }

        public int Port { get { return _server.Port; } }

        /// <summary>日志行在响应发出后才写：轮询到含 fragment 为止，返回整个日志。</summary>
        public string WaitForLog(string fragment)
        {
            string logs = Path.Combine(_dir, "data", "logs");
            string text = string.Empty;
            // Polls up to 40 times at 50 ms (about 2 seconds) and returns the last text read even
            // without a match, so the caller's assertion shows what was logged.
            for (int i = 0; i < 40; i++)
            {
                // All log files are read and joined in the order Directory.GetFiles returns them.
                text = Directory.Exists(logs) ? string.Join("", Array.ConvertAll(Directory.GetFiles(logs), File.ReadAllText)) : string.Empty;
                if (text.Contains(fragment)) break;
                Thread.Sleep(50);
            }
            return text;
        }

        public RawResponse Send(string request)
        {
            return RawResponse.Send(Port, Encoding.UTF8.GetBytes(request));
        }

        public RawResponse PostJson(string path, string json)
        {
            // Content-Length counts UTF-8 bytes, not characters, so non-ASCII JSON is framed
            // correctly.
            return Send("POST " + path + " HTTP/1.1\r\nHost: x\r\nContent-Type: application/json\r\nContent-Length: "
                + Encoding.UTF8.GetByteCount(json) + "\r\n\r\n" + json);
        }

        public void Dispose()
        {
            // The server is stopped before its folder is deleted; delete errors are ignored.
            _server.Stop();
            try { Directory.Delete(_dir, true); } catch (Exception) { }
        }
    }

    internal sealed class RawResponse
    {
        public string Text;   // 整个回答（含响应头）
        public int Status;
        public string Body;

        public static RawResponse Send(int port, byte[] request)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", port))
            using (MemoryStream ms = new MemoryStream())
            {
                // A 20-second receive timeout bounds reading a response that never ends.
                client.ReceiveTimeout = 20000;
                NetworkStream stream = client.GetStream();
                stream.Write(request, 0, request.Length);
                client.Client.Shutdown(SocketShutdown.Send); // 请求到此为止：截断的请求体读到的是流结束
                // Reads until the server closes the connection, so the whole reply is in memory
                // before parsing.
                stream.CopyTo(ms);
                RawResponse r = new RawResponse();
                r.Text = Encoding.UTF8.GetString(ms.ToArray());
                if (r.Text.Length == 0) return r; // 连接被直接断开
                // The status is the three characters after "HTTP/1.1 ", so "HTTP/1.1 200 OK" gives
                // 200.
                r.Status = int.Parse(r.Text.Substring(9, 3));
                // The body is everything after the first blank line that ends the headers.
                r.Body = r.Text.Substring(r.Text.IndexOf("\r\n\r\n", StringComparison.Ordinal) + 4);
                return r;
            }
        }

        public string Header(string name)
        {
            // Only the header block is searched, found by cutting Body's length off the end; names
            // match case-insensitively, Trim removes the trailing \r, and an absent header gives
            // null.
            foreach (string line in Text.Substring(0, Text.Length - Body.Length).Split('\n'))
            {
                if (line.StartsWith(name + ": ", StringComparison.OrdinalIgnoreCase)) return line.Substring(name.Length + 2).Trim();
            }
            return null;
        }
    }
}
