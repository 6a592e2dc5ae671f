// STAND-IN: a small working replacement for the upstream AI gateway that ai-proxy forwards to.
// The real gateway can't be had here. This one listens on 127.0.0.1 only, checks the Bearer key
// against its own ERP_AI_SEAT_KEY, answers /v1/models and /v1/chat/completions (plain JSON or SSE)
// with an echo of the last user message, and has a few models that misbehave on purpose:
//   stub-busy       429 with Retry-After and X-Gw-Degraded
//   stub-keepalive  stream: ": keep-alive" comments only, never content
//   stub-stall      stream: part of the content, then silence without closing
//   stub-plain      stream: answers with a plain chat.completion JSON instead of SSE
// Non-stream requests to the misbehaving stream models are answered normally.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SelnoRen.AiProxy.Stubs
{
    public sealed class GatewayStub
    {
        private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);
        private static readonly string[] Models = { "stub-echo", "stub-busy", "stub-keepalive", "stub-stall", "stub-plain" };
        private const int MisbehaveLimitMs = 30000; // keep-alive and stall streams end by themselves after this

        private readonly string _key;
        private TcpListener _listener;
        private int _requestCounter;

        public GatewayStub(string key)
        {
            _key = key;
        }

        public int Port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }

        public static int Main(string[] args)
        {
            int port;
            string key = Environment.GetEnvironmentVariable("ERP_AI_SEAT_KEY");
            if (args.Length != 1 || !int.TryParse(args[0], out port) || string.IsNullOrEmpty(key))
            {
                Console.Error.WriteLine("usage: ERP_AI_SEAT_KEY=<key> mono upstream-stub.exe <port>");
                return 3;
            }
            GatewayStub stub = new GatewayStub(key.Trim());
            stub.Start(port);
            Console.WriteLine("upstream stub listening on http://127.0.0.1:" + stub.Port);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        public void Start(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Thread accept = new Thread(AcceptLoop);
            accept.IsBackground = true;
            accept.Start();
        }

        public void Stop()
        {
            _listener.Stop();
        }

        private void AcceptLoop()
        {
            while (true)
            {
                Socket socket;
                try { socket = _listener.AcceptSocket(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(Handle, socket);
            }
        }

        private void Handle(object state)
        {
            using (Socket socket = (Socket)state)
            using (NetworkStream stream = new NetworkStream(socket, false))
            {
                try
                {
                    Serve(socket, stream);
                    socket.Shutdown(SocketShutdown.Both);
                }
                catch (Exception)
                {
                    // the client went away
                }
            }
        }

        private void Serve(Socket socket, NetworkStream stream)
        {
            // ---- request line, headers, Content-Length body ----
            string requestLine = ReadLine(stream);
            if (string.IsNullOrEmpty(requestLine)) return;
            Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string line;
            while (!string.IsNullOrEmpty(line = ReadLine(stream)))
            {
                int colon = line.IndexOf(':');
                if (colon > 0) headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
            string lengthText;
            // Only a Content-Length body is read here. A chunked request body is never decoded,
            // unlike what HTTP/1.1 asks of a server, so it reaches the JSON parse empty and gets a
            // 400.
            byte[] body = new byte[headers.TryGetValue("Content-Length", out lengthText) ? int.Parse(lengthText) : 0];
            for (int done = 0; done < body.Length; )
            {
                int n = stream.Read(body, done, body.Length - done);
                if (n <= 0) return;
                done += n;
            }
            string[] parts = requestLine.Split(' ');
            string method = parts[0];
            string path = parts.Length > 1 ? parts[1].Split('?')[0] : "/";

            string requestId = "stub-req-" + Interlocked.Increment(ref _requestCounter).ToString(CultureInfo.InvariantCulture)
                + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string auth;
            if (!headers.TryGetValue("Authorization", out auth) || auth != "Bearer " + _key)
            {
                SendJson(stream, 401, "Unauthorized", requestId, Error("invalid or missing API key", "invalid_api_key"), null);
                return;
            }
            if (method == "GET" && path == "/v1/models")
            {
                JArray data = new JArray();
                foreach (string id in Models)
                {
                    data.Add(new JObject(new JProperty("id", id), new JProperty("object", "model"), new JProperty("owned_by", "upstream-stub")));
                }
                SendJson(stream, 200, "OK", requestId, new JObject(new JProperty("object", "list"), new JProperty("data", data)), null);
                return;
            }
            if (method != "POST" || path != "/v1/chat/completions")
            {
                SendJson(stream, 404, "Not Found", requestId, Error("no route for " + method + " " + path, "not_found"), null);
                return;
            }

            JObject request;
            try { request = JObject.Parse(Utf8NoBom.GetString(body)); }
            catch (JsonException)
            {
                SendJson(stream, 400, "Bad Request", requestId, Error("request body is not a JSON object", "invalid_request_error"), null);
                return;
            }
            string model = (string)request["model"] ?? "stub-echo";
            if (model == "stub-busy")
            {
                SendJson(stream, 429, "Too Many Requests", requestId, Error("model stub-busy is overloaded", "rate_limit_exceeded"),
                    "Retry-After: 7\r\nX-Gw-Degraded: 1\r\n");
                return;
            }

            // ---- the answer: the last user message echoed back ----
            string prompt = string.Empty;
            int promptTokens = 0;
            JArray messages = request["messages"] as JArray;
            if (messages != null)
            {
                foreach (JToken message in messages)
                {
                    JToken content = message["content"];
                    string text = content != null && content.Type == JTokenType.String ? (string)content : string.Empty;
                    promptTokens += CountTokens(text);
                    if ((string)message["role"] == "user") prompt = text;
                }
            }
            string answer = "Echo: " + prompt;
            JObject usage = new JObject(new JProperty("prompt_tokens", promptTokens),
                new JProperty("completion_tokens", CountTokens(answer)),
                new JProperty("total_tokens", promptTokens + CountTokens(answer)));
            string completionId = "chatcmpl-" + requestId;
            long created = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;

            bool wantsStream = request["stream"] != null && request["stream"].Type == JTokenType.Boolean && (bool)request["stream"];
            if (!wantsStream || model == "stub-plain")
            {
                JObject message = new JObject(new JProperty("role", "assistant"), new JProperty("content", answer));
                JObject choice = new JObject(new JProperty("index", 0), new JProperty("message", message), new JProperty("finish_reason", "stop"));
                JObject completion = new JObject(new JProperty("id", completionId), new JProperty("object", "chat.completion"),
                    new JProperty("created", created), new JProperty("model", model),
                    new JProperty("choices", new JArray(choice)), new JProperty("usage", usage));
                SendJson(stream, 200, "OK", requestId, completion, null);
                return;
            }

            // ---- SSE ----
            WriteHead(stream, 200, "OK", requestId, "text/event-stream", null, -1);
            Func<JToken, string, JObject> chunk = delegate(JToken delta, string finish)
            {
                JObject choice = new JObject(new JProperty("index", 0), new JProperty("delta", delta),
                    new JProperty("finish_reason", finish));
                return new JObject(new JProperty("id", completionId), new JProperty("object", "chat.completion.chunk"),
                    new JProperty("created", created), new JProperty("model", model), new JProperty("choices", new JArray(choice)));
            };
            if (model == "stub-keepalive")
            {
                for (int waited = 0; waited < MisbehaveLimitMs; waited += 200)
                {
                    WriteText(stream, ": keep-alive\n\n");
                    Thread.Sleep(200);
                }
                return;
            }
            WriteEvent(stream, chunk(new JObject(new JProperty("role", "assistant"), new JProperty("content", "")), null));
            string[] pieces = answer.Split(' ');
            for (int i = 0; i < pieces.Length; i++)
            {
                string piece = i < pieces.Length - 1 ? pieces[i] + " " : pieces[i];
                WriteEvent(stream, chunk(new JObject(new JProperty("content", piece)), null));
                if (model == "stub-stall")
                {
                    // silent, connection left open, until the client gives up or the limit passes
                    socket.Poll(MisbehaveLimitMs * 1000, SelectMode.SelectRead);
                    return;
                }
            }
            WriteEvent(stream, chunk(new JObject(), "stop"));
            JObject streamOptions = request["stream_options"] as JObject;
            if (streamOptions != null && (bool?)streamOptions["include_usage"] == true)
            {
                WriteEvent(stream, new JObject(new JProperty("id", completionId), new JProperty("object", "chat.completion.chunk"),
                    new JProperty("created", created), new JProperty("model", model),
                    new JProperty("choices", new JArray()), new JProperty("usage", usage)));
            }
            WriteText(stream, "data: [DONE]\n\n");
        }

        // Words stand in for tokens.
        private static int CountTokens(string text)
        {
            return text.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Length;
        }

        private static JObject Error(string message, string type)
        {
            return new JObject(new JProperty("error", new JObject(new JProperty("message", message), new JProperty("type", type))));
        }

        private static void SendJson(Stream stream, int status, string reason, string requestId, JObject json, string extraHeaders)
        {
            byte[] body = Utf8NoBom.GetBytes(json.ToString(Formatting.None));
            WriteHead(stream, status, reason, requestId, "application/json", extraHeaders, body.Length);
            stream.Write(body, 0, body.Length);
        }

        // contentLength -1: no length, the body ends when the connection closes
        private static void WriteHead(Stream stream, int status, string reason, string requestId, string contentType,
            string extraHeaders, int contentLength)
        {
            WriteText(stream, "HTTP/1.1 " + status + " " + reason + "\r\nContent-Type: " + contentType
                + "\r\nX-Gw-Req-Id: " + requestId + "\r\nX-Gw-Chain: upstream-stub\r\n" + (extraHeaders ?? string.Empty)
                + (contentLength >= 0 ? "Content-Length: " + contentLength + "\r\n" : string.Empty)
                + "Connection: close\r\n\r\n");
        }

        private static void WriteEvent(Stream stream, JObject json)
        {
            WriteText(stream, "data: " + json.ToString(Formatting.None) + "\n\n");
        }

        private static void WriteText(Stream stream, string text)
        {
            byte[] bytes = Utf8NoBom.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }

        private static string ReadLine(Stream stream)
        {
            StringBuilder sb = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) >= 0 && b != '\n')
            {
                if (b != '\r') sb.Append((char)b);
            }
            return b < 0 && sb.Length == 0 ? null : sb.ToString();
        }
    }
}
