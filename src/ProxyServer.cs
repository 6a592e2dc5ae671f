/*
 * Accepts TCP connections on a background thread and hands each socket to the thread pool. There
 * one HTTP/1.1 request is read and checked, then either rejected with a JSON error or passed to
 * UpstreamClient.Forward, whose result is written back with Connection: close. Each connection
 * carries one request, and the socket is closed once the response is written. The accept loop
 * raises _activeConnections before queuing and HandleClient lowers it in its finally, so WaitIdle
 * can poll it. Start must run before Stop.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SelnoRen.AiProxy
{
    // ---- 同步 TcpListener 版监听器 ----
    // 线程模型：1 个 Accept 线程，每个连接交给线程池处理。
    sealed class ProxyServer : IDisposable
    {
        /// <summary>
        /// Upper bound handed to ReadHeaderBlock for the request line plus all headers, 65536
        /// bytes.
        /// </summary>
        private const int HeaderLimitBytes = 64 * 1024;
        /// <summary>
        /// Set as the socket ReceiveTimeout before the head is read and not reset afterwards, so it
        /// stays in force while the body is read as well.
        /// </summary>
        private const int ClientHeaderTimeoutMs = 30 * 1000;
        /// <summary>
        /// Send timeout for the 100 Continue line and the final response; a send that runs past it
        /// throws, and WriteResponse swallows the exception.
        /// </summary>
        private const int ResponseSendTimeoutMs = 180 * 1000;
        /// <summary>
        /// Used only as the maximum time Stop waits for the accept thread to exit.
        /// </summary>
        private const int ShutdownIdleWaitMs = 3 * 1000;

        private readonly ProxyOptions _options;
        private readonly ProxyLog _log;
        /// <summary>
        /// Built once per server and shared by every pool thread that handles a connection.
        /// </summary>
        private readonly UpstreamClient _upstream;
        /// <summary>
        /// Recorded as the upstream host in every request log entry.
        /// </summary>
        private readonly string _upstreamHost;

        private TcpListener _listener;
        private Thread _acceptThread;
        /// <summary>
        /// Set when the accept loop exits for any reason, and set again by Dispose.
        /// </summary>
        private readonly ManualResetEvent _acceptLoopDone = new ManualResetEvent(false);
        /// <summary>
        /// Volatile so the accept thread sees Stop's write without a lock; it is checked at the top
        /// of the loop and after each accept failure.
        /// </summary>
        private volatile bool _stopping;
        /// <summary>
        /// Changed only through Interlocked; ActiveConnections and WaitIdle read it without
        /// Interlocked and only poll it.
        /// </summary>
        private int _activeConnections;
        private int _port;
        private string _listenAddress;

        private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);
        private static readonly Encoding HeaderEncoding = Encoding.GetEncoding(28591);

        public ProxyServer(ProxyOptions options, string card, ProxyLog log)
        {
            _options = options;
            _log = log;
            // The card string is handed only to UpstreamClient; ProxyServer never reads it itself.
            _upstream = new UpstreamClient(options, card);
            _upstreamHost = options.UpstreamAuthority;
        }

        public int Port { get { return _port; } }
        public string ListenAddress { get { return _listenAddress; } }
        public int ActiveConnections { get { return _activeConnections; } }

        public void Start()
        {
            // Host must be a literal IP address: Parse throws for a host name, and listener.Start
            // throws if the port is taken, both reaching the caller before any thread starts.
            IPAddress ip = IPAddress.Parse(_options.Host);
            TcpListener listener = new TcpListener(ip, _options.Port);
            listener.Start();
            _listener = listener;

            // Reads the endpoint actually bound, so a configured port of 0 reports the port the OS
            // picked.
            IPEndPoint bound = (IPEndPoint)listener.LocalEndpoint;
            _port = bound.Port;
            _listenAddress = bound.Address.ToString();

            _acceptThread = new Thread(AcceptLoop);
            // Background, so an accept thread still blocked in AcceptSocket can't keep the process
            // alive.
            _acceptThread.IsBackground = true;
            _acceptThread.Name = "ai-proxy-accept";
            _acceptThread.Start();
        }

        /// <summary>
        /// Runs until _stopping is set or the listener is closed; other accept failures are retried
        /// after a 10 ms pause, so a persistent error can't spin the CPU.
        /// </summary>
        private void AcceptLoop()
        {
            try
            {
                while (!_stopping)
                {
                    Socket socket;
                    try
                    {
                        socket = _listener.AcceptSocket();
                    }
                    catch (ObjectDisposedException)
                    {
                        break; // 监听器被 Stop() 关闭
                    }
                    catch (InvalidOperationException)
                    {
                        // AcceptSocket throws this when the listener isn't started or has been
                        // stopped, so there is nothing more to accept.
                        break;
                    }
                    catch (SocketException)
                    {
                        if (_stopping)
                        {
                            break;
                        }
                        Thread.Sleep(10);
                        continue;
                    }
                    catch (Exception)
                    {
                        if (_stopping)
                        {
                            break;
                        }
                        Thread.Sleep(10);
                        continue;
                    }

                    // Counted before queuing, so WaitIdle sees the connection from the moment it
                    // is accepted, not only once a pool thread picks it up.
                    Interlocked.Increment(ref _activeConnections);
                    try
                    {
                        ThreadPool.QueueUserWorkItem(HandleClient, socket);
                    }
                    catch (Exception)
                    {
                        // 连池都排不上：这个连接彻底结束，计数也要收回来
                        Interlocked.Decrement(ref _activeConnections);
                        try { socket.Close(); } catch (Exception) { }
                    }
                }
            }
            finally
            {
                _acceptLoopDone.Set();
            }
        }

        /// <summary>
        /// Serves exactly one request on the socket. Every exit path, early return or exception,
        /// passes through the outer finally, which logs if a head was read and always releases the
        /// connection count.
        /// </summary>
        private void HandleClient(object state)
        {
            Socket client = (Socket)state;
            Stopwatch timer = Stopwatch.StartNew();
            long requestBytes = 0L;
            long responseBytes = 0L;
            // Stays 0 when the request ends before any status is chosen, for example when sending
            // 100 Continue fails, and is logged as 0.
            int status = 0;
            bool parsedRequest = false;
            string logEvent = null;   // 非 null 时覆盖上游层事件
            int eventCount = 0;
            try
            {
                try
                {
                    // NoDelay stops Nagle buffering from delaying the single response write.
                    client.NoDelay = true;
                    client.ReceiveTimeout = ClientHeaderTimeoutMs;
                    client.SendTimeout = ResponseSendTimeoutMs;

                    using (client)
                    {
                        // ownsSocket is false, so disposing the stream wouldn't close the socket;
                        // the enclosing using disposes the socket after the response.
                        NetworkStream stream = new NetworkStream(client, false);
                        BufferedInput input = new BufferedInput(stream, 16 * 1024);

                        // ---- 读请求头（请求线 + headers）----
                        string headBlock;
                        try
                        {
                            headBlock = input.ReadHeaderBlock(HeaderLimitBytes);
                        }
                        catch (Exception)
                        {
                            return; // 超时 / 连接重置：直接断开
                        }
                        if (headBlock == null)
                        {
                            return; // 连接在请求头传完之前就关了
                        }
                        // Set before parsing, so malformed heads still get a log entry with their
                        // 400, while clients that drop before finishing the head are never logged.
                        parsedRequest = true;

                        ProxyRequest request;
                        string parseError;
                        if (!HttpParser.TryParseHead(headBlock, out request, out parseError))
                        {
                            status = 400;
                            logEvent = "reject_400";
                            responseBytes = WriteError(client, 400, "Bad Request", "bad_request",
                                "请求格式错误：" + parseError);
                            return;
                        }

                        // ---- 只转发 /v1/* ----
                        bool v1Ok = request.Path == "/v1" ||
                                    request.Path.StartsWith("/v1/", StringComparison.Ordinal);
                        if (!v1Ok || request.Path.IndexOf("..", StringComparison.Ordinal) >= 0)
                        {
                            DrainQuietly(stream, input, request);
                            status = 404;
                            logEvent = "reject_404";
                            responseBytes = WriteError(client, 404, "Not Found", "not_found",
                                "仅转发 /v1/* 路径，当前请求路径不受支持");
                            return;
                        }
                        // 仅 GET/POST
                        if (request.Method != "GET" && request.Method != "POST")
                        {
                            DrainQuietly(stream, input, request);
                            status = 405;
                            logEvent = "reject_405";
                            responseBytes = WriteError(client, 405, "Method Not Allowed", "method_not_allowed",
                                "仅支持 GET/POST 方法");
                            return;
                        }
                        // ---- Expect: 100-continue ----
                        string expect = request.GetHeader("Expect");
                        // The interim 100 reply goes out only after path and method pass, so a
                        // rejected request never gets the go-ahead to upload. It is sent before
                        // the body read because such a client may hold back its body until it sees
                        // that reply.
                        if (expect != null &&
                            expect.IndexOf("100-continue", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            try
                            {
                                client.Send(Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"));
                            }
                            catch (Exception)
                            {
                                return;
                            }
                        }
                        // ---- 读请求体 ----
                        bool tooLarge;
                        string bodyError;
                        // On success body is never null; with no body it is an empty array, so
                        // requestBytes becomes 0.
                        byte[] body = ReadRequestBody(input, request, out tooLarge, out bodyError);
                        // Size is tested before bodyError; both outcomes leave body null.
                        if (tooLarge)
                        {
                            // DrainQuietly returns at once for chunked requests, so only a
                            // Content-Length body that is too large gets drained here.
                            DrainQuietly(stream, input, request);
                            status = 413;
                            logEvent = "too_large_413";
                            responseBytes = WriteError(client, 413, "Payload Too Large", "payload_too_large",
                                "请求体超过限制（最大 " +
                                _options.MaxBodyMb.ToString(CultureInfo.InvariantCulture) + " MiB）");
                            return;
                        }
                        if (bodyError != null)
                        {
                            status = 400;
                            logEvent = "reject_400";
                            responseBytes = WriteError(client, 400, "Bad Request", "bad_request",
                                "请求体读取失败：" + bodyError);
                            return;
                        }
                        request.Body = body;
                        requestBytes = body.Length;

                        // ---- 转发到上游 ----
                        UpstreamResult result = _upstream.Forward(request);
                        status = result.Status;
                        // The upstream layer's event name replaces any earlier one and becomes the
                        // logged event.
                        logEvent = result.LogEvent;
                        eventCount = result.LogEventCount;
                        responseBytes = WriteResponse(client, result.Status, result.Reason, result.ContentType,
                            result.Body, result.GatewayRequestId, result.RetryAfter,
                            result.GatewayChain, result.GatewayDegraded);
                    }
                }
                catch (Exception)
                {
                    // 客户端半路断开 / 发送失败：当作连接异常结束，不影响日志与计数
                }
            }
            finally
            {
                try
                {
                    if (parsedRequest)
                    {
                        // responseBytes counts body bytes only, not the status line or headers.
                        _log.Request(status, timer.ElapsedMilliseconds, requestBytes, responseBytes,
                            _upstreamHost, logEvent, eventCount);
                    }
                }
                catch (Exception)
                {
                }
                // Always runs, pairing the increment made in AcceptLoop for this socket.
                Interlocked.Decrement(ref _activeConnections);
            }
        }

        // 返回请求体；null 表示读取失败或超限。
        // tooLarge=true 时外部会改走 413 响应。
        private byte[] ReadRequestBody(BufferedInput input, ProxyRequest request, out bool tooLarge, out string error)
        {
            tooLarge = false;
            error = null;
            try
            {
                if (request.Chunked)
                {
                    return ReadChunkedBody(input, out tooLarge, out error);
                }
                if (request.DeclaredContentLength <= 0L)
                {
                    return new byte[0];
                }
                if (request.DeclaredContentLength > _options.MaxBodyBytes)
                {
                    tooLarge = true;
                    return null;
                }
                // EndOfStreamException here means the client sent fewer bytes than it declared.
                return input.ReadExact((int)request.DeclaredContentLength);
            }
            catch (EndOfStreamException)
            {
                error = "请求体不完整";
                return null;
            }
            catch (IOException)
            {
                error = "请求体读取超时或连接中断";
                return null;
            }
            catch (Exception ex)
            {
                error = "请求体读取异常（" + ex.GetType().Name + "）";
                return null;
            }
        }

        /// <summary>
        /// Decodes chunked transfer encoding into one array. Each size line is hex, optionally
        /// followed by ;extensions, then that many data bytes and a CRLF. A size of 0 ends the body
        /// after the trailer lines, which are read and dropped.
        /// </summary>
        private byte[] ReadChunkedBody(BufferedInput input, out bool tooLarge, out string error)
        {
            tooLarge = false;
            error = null;
            using (MemoryStream ms = new MemoryStream())
            {
                try
                {
                    while (true)
                    {
                        string line = input.ReadAsciiLine(1024);
                        if (line == null)
                        {
                            error = "chunked 请求体不完整";
                            return null;
                        }
                        int semi = line.IndexOf(';');
                        if (semi >= 0)
                        {
                            line = line.Substring(0, semi); // 去掉 chunk extension
                        }
                        line = line.Trim();
                        long size;
                        // HexNumber accepts no 0x prefix and reads the digits as a bit pattern, so
                        // FFFFFFFFFFFFFFFF parses as -1 and the size < 0 test rejects it.
                        if (!long.TryParse(line, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out size)
                            || size < 0L)
                        {
                            error = "chunked 分块长度非法";
                            return null;
                        }
                        if (size == 0L)
                        {
                            // 末块：丢弃 trailer 直到空行
                            while (true)
                            {
                                string trailer = input.ReadAsciiLine(1024);
                                if (trailer == null)
                                {
                                    error = "chunked 尾部不完整";
                                    return null;
                                }
                                if (trailer.Length == 0)
                                {
                                    break;
                                }
                            }
                            break;
                        }
                        // The running total is checked before the chunk is read. With MaxBodyBytes
                        // 1048576, 1000000 bytes already buffered and a 0x10000 (65536) chunk, the
                        // total is 1065536, so the body is refused as tooLarge.
                        if (ms.Length + size > _options.MaxBodyBytes)
                        {
                            tooLarge = true;
                            return null;
                        }
                        byte[] chunk = input.ReadExact((int)size);
                        ms.Write(chunk, 0, chunk.Length);
                        // Each chunk's data must be followed by exactly CR then LF; any other byte
                        // pair is a format error.
                        int cr = input.ReadByte();
                        int lf = input.ReadByte();
                        if (cr != 13 || lf != 10)
                        {
                            error = "chunked 分块分隔符错误";
                            return null;
                        }
                    }
                }
                catch (EndOfStreamException)
                {
                    error = "chunked 请求体不完整";
                    return null;
                }
                catch (IOException)
                {
                    error = "chunked 请求体读取超时或连接中断";
                    return null;
                }
                catch (InvalidDataException)
                {
                    error = "chunked 请求体格式错误";
                    return null;
                }
                return ms.ToArray();
            }
        }

        // 尽量把未读完的请求体吃掉再回 413/404/405，降低客户端收到 RST 的概率
        private void DrainQuietly(NetworkStream stream, BufferedInput input, ProxyRequest request)
        {
            try
            {
                // Only Content-Length bodies are drained; a null request, a chunked body or an
                // empty body returns at once.
                if (request == null || request.Chunked || request.DeclaredContentLength <= 0L)
                {
                    return;
                }
                // Lowers the stream read timeout to 1 s for the drain, so a client that stops
                // sending can't hold up the error reply for the full 30 s header timeout.
                try { stream.ReadTimeout = 1000; } catch (Exception) { }
                input.Drain(request.DeclaredContentLength, 2000);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Wraps the message in the JSON body from Json.ErrorBody and sends it with no gateway
        /// headers; like WriteResponse, it returns the body length.
        /// </summary>
        private static long WriteError(Socket socket, int status, string reason, string type, string message)
        {
            byte[] body = Utf8NoBom.GetBytes(Json.ErrorBody(type, message));
            return WriteResponse(socket, status, reason, "application/json; charset=utf-8", body, null, null, null, null);
        }

        /// <summary>
        /// Builds the whole response in one buffer so it goes out in a single Send. Each optional
        /// header passes through HeaderUtil.Sanitize and is left out when that yields null or
        /// empty; the reason phrase falls back to Unknown. Content-Length always matches the body,
        /// and the return value is the body length whether or not the send succeeded.
        /// </summary>
        private static long WriteResponse(Socket socket, int status, string reason,
            string contentType, byte[] body, string gatewayRequestId, string retryAfter,
            string gatewayChain, string gatewayDegraded)
        {
            if (body == null)
            {
                body = new byte[0]; // 无法读取/补齐的占位空body
            }
            string reasonSafe = HeaderUtil.Sanitize(reason);
            if (string.IsNullOrEmpty(reasonSafe))
            {
                reasonSafe = "Unknown";
            }
            StringBuilder head = new StringBuilder(256);
            // For example, status 404 with reason Not Found produces HTTP/1.1 404 Not Found
            // followed by CRLF.
            head.Append("HTTP/1.1 ").Append(status.ToString(CultureInfo.InvariantCulture))
                .Append(' ').Append(reasonSafe).Append("\r\n");
            string contentTypeSafe = HeaderUtil.Sanitize(contentType);
            if (!string.IsNullOrEmpty(contentTypeSafe))
            {
                head.Append("Content-Type: ").Append(contentTypeSafe).Append("\r\n");
            }
            string requestIdSafe = HeaderUtil.Sanitize(gatewayRequestId);
            if (!string.IsNullOrEmpty(requestIdSafe))
            {
                head.Append("X-Gw-Req-Id: ").Append(requestIdSafe).Append("\r\n");
            }
            string retryAfterSafe = HeaderUtil.Sanitize(retryAfter);
            if (!string.IsNullOrEmpty(retryAfterSafe))
            {
                head.Append("Retry-After: ").Append(retryAfterSafe).Append("\r\n");
            }
            string chainSafe = HeaderUtil.Sanitize(gatewayChain);
            if (!string.IsNullOrEmpty(chainSafe))
            {
                head.Append("X-Gw-Chain: ").Append(chainSafe).Append("\r\n");
            }
            string degradedSafe = HeaderUtil.Sanitize(gatewayDegraded);
            if (!string.IsNullOrEmpty(degradedSafe))
            {
                head.Append("X-Gw-Degraded: ").Append(degradedSafe).Append("\r\n");
            }
            head.Append("Content-Length: ").Append(body.Length.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
            head.Append("Connection: close\r\n\r\n");
            byte[] headBytes = HeaderEncoding.GetBytes(head.ToString());

            byte[] buffer = new byte[headBytes.Length + body.Length];
            Buffer.BlockCopy(headBytes, 0, buffer, 0, headBytes.Length);
            Buffer.BlockCopy(body, 0, buffer, headBytes.Length, body.Length);
            try
            {
                socket.Send(buffer);
                try
                {
                    socket.Shutdown(SocketShutdown.Send); // 半关闭写方向：FIN 早发，RST 竞态干净收敛
                }
                catch (Exception)
                {
                }
            }
            catch (Exception)
            {
                // 客户端中途断开：响应写不出去，吞掉异常
            }
            return body.Length;
        }

        /// <summary>
        /// Sets the flag first, so an accept failure caused by closing the listener is treated as
        /// shutdown and not retried. It then waits at most 3 s for the accept thread, but not for
        /// connections in flight; WaitIdle covers those.
        /// </summary>
        public void Stop()
        {
            _stopping = true;
            try
            {
                if (_listener != null)
                {
                    _listener.Stop(); // 监听器关闭后 AcceptLoop 的 Accept 会终止/抛异常
                }
            }
            catch (Exception)
            {
            }
            try
            {
                if (_acceptThread != null && _acceptThread.IsAlive)
                {
                    _acceptThread.Join(ShutdownIdleWaitMs);
                }
            }
            catch (Exception)
            {
            }
        }

        // Stop 之后、关日志之前调用：给活跃连接一点收尾时间（有上限，不会干等）
        public void WaitIdle(int timeoutMs)
        {
            Stopwatch sw = Stopwatch.StartNew();
            // Polls every 25 ms. With timeoutMs 2000 it returns when the count reaches 0 or after
            // about 2 s, whichever comes first; a timeout of 0 or less returns at once.
            while (_activeConnections > 0 && sw.ElapsedMilliseconds < timeoutMs)
            {
                Thread.Sleep(25);
            }
        }

        /// <summary>
        /// Stops the listener and accept thread only; connections in flight are not waited for
        /// here.
        /// </summary>
        public void Dispose()
        {
            Stop();
            try
            {
                _acceptLoopDone.Set();
            }
            catch (Exception)
            {
            }
        }
    }
}
