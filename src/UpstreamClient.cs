/*
 * Sends a parsed client request to the configured upstream and returns a fully buffered
 * UpstreamResult. Forward picks the path: POST /v1/chat/completions with a JSON object body goes
 * through ForwardSse unless the stream mode or the client's own stream flag says otherwise, and
 * everything else goes through ForwardDirect. ForwardSse rewrites the body to request SSE and
 * aggregates it under a StreamWatchdog; on failure it either retries once through ForwardDirect or
 * returns a local 502 error body.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SelnoRen.AiProxy
{
    // ---- 上游转发：注入席位卡；chat/completions 按 --stream-mode 走 SSE 聚合或直通 ----
    internal sealed class UpstreamClient
    {
        private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);

        private readonly ProxyOptions _options;
        private readonly string _card; // 只进 Authorization 头，绝不进结果/日志/错误文案

        public UpstreamClient(ProxyOptions options, string card)
        {
            _options = options;
            _card = card;
        }

        public UpstreamResult Forward(ProxyRequest request)
        {
            // Method and path are compared exactly, so 'post' or a trailing '/' goes direct.
            if (_options.StreamMode != StreamModeOption.Off && request.Method == "POST"
                && request.Path == "/v1/chat/completions")
            {
                string parseError;
                // Body bytes are decoded as UTF-8; invalid JSON or a non-object body skips
                // aggregation and goes direct.
                JsonValue body = JsonValue.Parse(Utf8NoBom.GetString(request.Body), out parseError);
                if (body != null && body.Kind == JsonKind.Object)
                {
                    JsonValue stream = body.Get("stream");
                    // Only a JSON true counts: a missing stream, false, null or the string "true"
                    // all mean the client wants no stream.
                    bool clientWantsStream = stream != null && stream.BoolValue;
                    // auto：客户端自己要流就原样直通；always：一律聚合
                    if (_options.StreamMode == StreamModeOption.Always || !clientWantsStream)
                    {
                        return ForwardSse(request, body);
                    }
                }
            }
            return ForwardDirect(request);
        }

        private HttpWebRequest CreateRequest(ProxyRequest request, int timeoutMs)
        {
            // Path and Query are appended to Upstream as received, so Query keeps its leading '?'.
            HttpWebRequest http = (HttpWebRequest)WebRequest.Create(_options.Upstream + request.Path + request.Query);
            http.Method = request.Method;
            http.Timeout = timeoutMs;
            // One timeout covers both getting the response and each read or write on its streams.
            http.ReadWriteTimeout = timeoutMs;
            string contentType = request.GetHeader("Content-Type");
            // Only Content-Type and Accept are copied from the client's headers.
            if (contentType != null) http.ContentType = contentType;
            string accept = request.GetHeader("Accept");
            if (accept != null) http.Accept = accept;
            // 客户端自带的 Authorization 不转发，只用席位卡
            http.Headers[HttpRequestHeader.Authorization] = "Bearer " + _card;
            return http;
        }

        private static void WriteBody(HttpWebRequest http, byte[] body)
        {
            // Only POST sends a body; other methods send none even if the client supplied one.
            if (http.Method != "POST") return;
            // ContentLength has to be set before GetRequestStream opens the stream.
            http.ContentLength = body.Length;
            using (Stream s = http.GetRequestStream())
            {
                s.Write(body, 0, body.Length);
            }
        }

        // ---- 直通：完整缓冲上游响应，原样回给客户端 ----
        private UpstreamResult ForwardDirect(ProxyRequest request)
        {
            HttpWebRequest http = CreateRequest(request, _options.TotalTimeoutMs);
            try
            {
                WriteBody(http, request.Body);
                using (HttpWebResponse response = GetResponse(http))
                {
                    return Relay(response, "direct_ok");
                }
            }
            catch (Exception ex)
            {
                // A timeout anywhere in the exception chain gives 504, all other failures 502; the
                // message carries only Describe's name.
                bool timeout = IsTimeout(ex);
                return ProxyError(timeout ? 504 : 502, timeout ? "Gateway Timeout" : "Bad Gateway",
                    timeout ? "direct_timeout" : "direct_error",
                    "上游请求失败（" + Describe(ex) + "）");
            }
        }

        // 非 2xx 的上游回答也是回答：从 WebException 里取出来照样透传；完全没回答才抛
        private static HttpWebResponse GetResponse(HttpWebRequest http)
        {
            try
            {
                return (HttpWebResponse)http.GetResponse();
            }
            catch (WebException ex)
            {
                HttpWebResponse response = ex.Response as HttpWebResponse;
                if (response == null) throw;
                return response;
            }
        }

        private static UpstreamResult Relay(HttpWebResponse response, string logEvent)
        {
            UpstreamResult result = new UpstreamResult();
            result.Status = (int)response.StatusCode;
            result.Reason = response.StatusDescription;
            result.ContentType = response.ContentType;
            CopyGatewayHeaders(response, result);
            using (Stream s = response.GetResponseStream())
            using (MemoryStream ms = new MemoryStream())
            {
                // The whole body is buffered in memory before the result is returned.
                s.CopyTo(ms);
                result.Body = ms.ToArray();
            }
            result.LogEvent = logEvent;
            return result;
        }

        private static void CopyGatewayHeaders(HttpWebResponse response, UpstreamResult result)
        {
            // Absent headers come back as null.
            result.GatewayRequestId = response.Headers["X-Gw-Req-Id"];
            result.RetryAfter = response.Headers["Retry-After"];
            result.GatewayChain = response.Headers["X-Gw-Chain"];
            result.GatewayDegraded = response.Headers["X-Gw-Degraded"];
        }

        // ---- SSE：上游改 stream:true，本地聚合成一个 chat.completion ----
        private UpstreamResult ForwardSse(ProxyRequest request, JsonValue body)
        {
            JsonValue model = body.Get("model");
            // A missing or non-string model gives null.
            string requestModel = model != null ? model.StringValue : null;
            // This mutates the parsed tree only; request.Body keeps the client's bytes for a
            // direct fallback. A stream_options object sent by the client is replaced whole by one
            // with include_usage true.
            body.Set("stream", JsonValue.NewBool(true));
            JsonValue streamOptions = JsonValue.NewObject();
            streamOptions.Set("include_usage", JsonValue.NewBool(true));
            body.Set("stream_options", streamOptions);

            HttpWebRequest http = CreateRequest(request, _options.TotalTimeoutMs);
            StreamWatchdog watchdog = new StreamWatchdog(http, _options.StreamIdleTimeoutMs,
                _options.StreamTotalTimeoutMs, _options.StreamFirstEventTimeoutMs);
            SseAggregationResult aggregated = null;
            UpstreamResult result = new UpstreamResult();
            string readError = null;
            try
            {
                // The watchdog is disposed in finally on every path, including the early Relay
                // return.
                watchdog.Start();
                WriteBody(http, Utf8NoBom.GetBytes(body.ToJson()));
                using (HttpWebResponse response = GetResponse(http))
                {
                    if ((int)response.StatusCode != 200 || response.ContentType == null
                        || response.ContentType.IndexOf("text/event-stream", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        return Relay(response, "sse_passthrough"); // 上游非 200 / 非 SSE：原样透传
                    }
                    // Gateway headers are captured now so the 502 below can still report them
                    // after the response is closed.
                    CopyGatewayHeaders(response, result);
                    aggregated = SseAggregator.Aggregate(response.GetResponseStream(), requestModel, watchdog);
                }
            }
            catch (Exception ex)
            {
                // Only the status or type name is kept, never the exception message.
                readError = Describe(ex);
            }
            finally
            {
                watchdog.Dispose();
            }

            // Success is decided by the aggregator; the body it built replaces any upstream body,
            // status and content type.
            if (aggregated != null && aggregated.Success)
            {
                result.Status = 200;
                result.Reason = "OK";
                result.ContentType = "application/json; charset=utf-8";
                result.Body = aggregated.Body;
                result.LogEvent = "sse_ok";
                result.LogEventCount = aggregated.EventCount;
                return result;
            }

            // 超时原因优先于它引起的读异常；其次是读异常；都没有就是流结束却没见 [DONE]
            string reason = watchdog.Reason;
            if (reason == null && aggregated != null) reason = aggregated.ReadErrorType;
            if (reason == null) reason = readError;
            if (reason == null) reason = "no_done";

            // FirstContentSeen false means the client can still get a complete answer from a
            // non-streaming retry.
            if (!watchdog.FirstContentSeen)
            {
                // 首 content 之前失败：用客户端原始请求体回退一次非流式
                UpstreamResult fallback = ForwardDirect(request);
                // A successful retry after a missing [DONE] logs sse_fallback_no_done; a retry
                // that itself times out logs sse_fallback_no_done_direct_timeout.
                fallback.LogEvent = "sse_fallback_" + reason + (fallback.IsProxyError ? "_" + fallback.LogEvent : string.Empty);
                return fallback;
            }

            // 已收到 content 后断流：502，绝不返回半截 JSON
            string message = "上游流式响应中断（" + reason + "）";
            if (aggregated != null && aggregated.UpstreamErrorMessage != null)
            {
                message += "：" + aggregated.UpstreamErrorMessage;
            }
            UpstreamResult broken = ProxyError(502, "Bad Gateway", "sse_broken_" + reason, message);
            broken.GatewayRequestId = result.GatewayRequestId;
            broken.GatewayChain = result.GatewayChain;
            // The event count is 0 when the aggregator threw before returning a result.
            broken.LogEventCount = aggregated != null ? aggregated.EventCount : 0;
            return broken;
        }

        private static UpstreamResult ProxyError(int status, string reason, string logEvent, string message)
        {
            UpstreamResult result = new UpstreamResult();
            result.Status = status;
            result.Reason = reason;
            result.ContentType = "application/json; charset=utf-8";
            // The body has the form {"error":{"message":message,"type":"upstream_error"}}, and
            // IsProxyError marks results built here rather than relayed from upstream.
            result.Body = Utf8NoBom.GetBytes(Json.ErrorBody("upstream_error", message));
            result.LogEvent = logEvent;
            result.IsProxyError = true;
            return result;
        }

        // 失败描述只用 WebException 状态名 / 异常类型名：不带 URL，更不带卡
        private static string Describe(Exception ex)
        {
            WebException we = ex as WebException;
            // Gives names such as Timeout or ConnectFailure for WebException, and a type name such
            // as IOException for other exceptions.
            if (we != null) return we.Status.ToString();
            return ex.GetType().Name;
        }

        private static bool IsTimeout(Exception ex)
        {
            // Walks InnerException, so an IOException wrapping a SocketException with TimedOut
            // still counts as a timeout.
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                WebException we = e as WebException;
                if (we != null && we.Status == WebExceptionStatus.Timeout) return true;
                SocketException se = e as SocketException;
                if (se != null && se.SocketErrorCode == SocketError.TimedOut) return true;
            }
            return false;
        }
    }
}
