/*
 * These tests run the proxy through ProxyHost against the upstream stub and check the forwarding
 * path. They cover the model list, a non-stream completion, upstream error statuses and headers,
 * and the 502 and 504 the proxy makes itself when the upstream is closed or silent. Each test
 * builds its own host, sends raw HTTP or JSON, and reads the status, headers and body, plus one
 * log line from WaitForLog where the path matters.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace SelnoRen.AiProxy.Tests
{
    // 直通路径：ProxyServer → UpstreamClient → 上游替身
    public class ForwardingTests
    {
        /// <summary>
        /// The body is built by plain concatenation, so model and text must hold no quote or
        /// backslash. The system message also counts toward the stub's prompt tokens.
        /// </summary>
        private static string Chat(string model, string text)
        {
            return "{\"model\":\"" + model + "\",\"messages\":[{\"role\":\"system\",\"content\":\"be brief\"},{\"role\":\"user\",\"content\":\"" + text + "\"}]}";
        }

        [Fact]
        public void ModelsAreListedWithTheSeatKeyInjected()
        {
            using (ProxyHost host = new ProxyHost(Upstream.Url))
            {
                // 客户端自带的 Authorization 不能传到上游，否则替身会回 401
                RawResponse r = host.Send("GET /v1/models HTTP/1.1\r\nAuthorization: Bearer client-own\r\n\r\n");
                Assert.Equal(200, r.Status);
                Assert.Contains("\"id\":\"stub-echo\"", r.Body);
                // Both header values are written by the stub, so finding them shows the answer
                // came from upstream with its headers kept.
                Assert.StartsWith("stub-req-", r.Header("X-Gw-Req-Id"));
                Assert.Equal("upstream-stub", r.Header("X-Gw-Chain"));
            }
        }

        // 也是 --stream-mode off 的用例：请求原样上行（替身回的是非流式 JSON，没有聚合才加的 logprobs）
        [Fact]
        public void StreamModeOffReturnsTheUpstreamCompletionAsSent()
        {
            using (ProxyHost host = new ProxyHost(Upstream.Url, "--stream-mode", "off"))
            {
                RawResponse first = host.PostJson("/v1/chat/completions", Chat("stub-echo", "first question"));
                RawResponse second = host.PostJson("/v1/chat/completions", Chat("stub-echo", "second one"));
                Assert.Equal(200, first.Status);
                Assert.Contains("\"content\":\"Echo: first question\"", first.Body);
                // The stub counts words: "be brief" plus "first question" gives 4 prompt tokens,
                // "Echo: first question" gives 3, and 7 in all.
                Assert.Contains("\"usage\":{\"prompt_tokens\":4,\"completion_tokens\":3,\"total_tokens\":7}", first.Body);
                Assert.Contains("\"content\":\"Echo: second one\"", second.Body);
                Assert.DoesNotContain("logprobs", first.Body);
                // Each stub request id joins a counter and a random part, so two forwarded
                // requests must show two ids.
                Assert.NotEqual(first.Header("X-Gw-Req-Id"), second.Header("X-Gw-Req-Id"));
                Assert.DoesNotContain("mode=sse", host.WaitForLog("evt=direct_ok"));
            }
        }

        [Fact]
        public void UpstreamErrorsComeBackAsTheyAre()
        {
            using (ProxyHost host = new ProxyHost(Upstream.Url, "--stream-mode", "off"))
            {
                RawResponse busy = host.PostJson("/v1/chat/completions", Chat("stub-busy", "hi"));
                Assert.Equal(429, busy.Status);
                Assert.StartsWith("HTTP/1.1 429 Too Many Requests\r\n", busy.Text);
                Assert.Equal("7", busy.Header("Retry-After"));
                Assert.Equal("1", busy.Header("X-Gw-Degraded"));
                Assert.Contains("rate_limit_exceeded", busy.Body);

                // The 404 message is the stub's own, which shows this path was forwarded. The stub
                // cuts off the query, so ?x=1 is not in it.
                RawResponse missing = host.Send("GET /v1/nowhere?x=1 HTTP/1.1\r\n\r\n");
                Assert.Equal(404, missing.Status);
                Assert.Contains("no route for GET /v1/nowhere", missing.Body);
            }
        }

        [Fact]
        public void StoppedUpstreamGives502AndADirectLogLine()
        {
            using (ProxyHost host = new ProxyHost(Upstream.ClosedUrl()))
            {
                RawResponse r = host.Send("GET /v1/models HTTP/1.1\r\n\r\n");
                Assert.Equal(502, r.Status);
                Assert.Contains("\"type\":\"upstream_error\"", r.Body);
                Assert.DoesNotContain(Upstream.Key, r.Body);
                Assert.Contains("status=502", host.WaitForLog("mode=direct"));
            }
        }

        [Fact]
        public void UnansweredUpstreamTimesOutWith504()
        {
            // The listener is started but never accepts, so a connection can open while no byte
            // ever comes back.
            TcpListener silent = new TcpListener(IPAddress.Loopback, 0); // 接受连接，从不回答
            silent.Start();
            // Environment variables are process-wide, so this one is set before the host is built
            // and cleared in finally, keeping the 500 ms timeout out of other tests.
            Environment.SetEnvironmentVariable("SELNOREN_AI_PROXY_TIMEOUT_MS", "500");
            try
            {
                using (ProxyHost host = new ProxyHost("http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port))
                {
                    RawResponse r = host.Send("GET /v1/models HTTP/1.1\r\n\r\n");
                    Assert.Equal(504, r.Status);
                    Assert.Contains("evt=direct_timeout", host.WaitForLog("evt=direct_timeout"));
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("SELNOREN_AI_PROXY_TIMEOUT_MS", null);
                silent.Stop();
            }
        }
    }
}
