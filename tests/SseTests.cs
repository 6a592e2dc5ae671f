/*
 * These tests cover the SSE path of chat/completions end to end against the stub, and the
 * SseAggregator on its own. The end-to-end cases cover an aggregated stream, the client stream
 * flag under each mode, and the stub models that send only keep-alives, stall mid-answer or reply
 * with plain JSON. The last test feeds the aggregator hand-written events from memory.
 */
using System.IO;
using System.Net;
using System.Text;
using Xunit;

namespace SelnoRen.AiProxy.Tests
{
    // chat/completions 的 SSE 聚合路径（超时由 ProxyHost 经 SELNOREN_AI_PROXY_STREAM_* 缩到 1 秒）
    public class SseTests
    {
        private static string Chat(string model, string streamFlag)
        {
            return "{\"model\":\"" + model + "\"," + streamFlag + "\"messages\":[{\"role\":\"user\",\"content\":\"tell me a story\"}]}";
        }

        [Fact]
        public void AutoModeAggregatesTheStreamIntoOneCompletion()
        {
            using (ProxyHost host = new ProxyHost(Upstream.Url))
            {
                // No stream flag is sent, yet the log shows an SSE exchange, so auto mode asks
                // upstream for a stream and rebuilds one completion. The charset in the content
                // type and logprobs: null mark the rebuilt answer.
                RawResponse r = host.PostJson("/v1/chat/completions", Chat("stub-echo", ""));
                Assert.Equal(200, r.Status);
                Assert.Equal("application/json; charset=utf-8", r.Header("Content-Type"));
                // Usage is the stub's word count: 4 for "tell me a story", 5 for "Echo: tell me a
                // story", 9 in all. The stub sends a usage chunk only when include_usage is true,
                // so the eighth event shows the proxy asked for it.
                Assert.Matches("^\\{\"id\":\"chatcmpl-stub-req-[^\"]+\",\"object\":\"chat.completion\",\"created\":\\d+,\"model\":\"stub-echo\","
                    + "\"choices\":\\[\\{\"index\":0,\"message\":\\{\"role\":\"assistant\",\"content\":\"Echo: tell me a story\"\\},"
                    + "\"finish_reason\":\"stop\",\"logprobs\":null\\}\\],"
                    + "\"usage\":\\{\"prompt_tokens\":4,\"completion_tokens\":5,\"total_tokens\":9\\}\\}$", r.Body);
                Assert.NotNull(r.Header("X-Gw-Req-Id"));
                // 角色块 + 5 个 content 块 + finish 块 + usage 块
                Assert.Contains("mode=sse\tevt=sse_ok\tevents=8", host.WaitForLog("evt=sse_ok"));
            }
        }

        [Theory]
        [InlineData("auto", true)]
        [InlineData("always", false)]
        public void ClientStreamFlagIsPassedThroughOnlyUnderAuto(string mode, bool expectSse)
        {
            using (ProxyHost host = new ProxyHost(Upstream.Url, "--stream-mode", mode))
            {
                RawResponse r = host.PostJson("/v1/chat/completions", Chat("stub-echo", "\"stream\":true,"));
                Assert.Equal(200, r.Status);
                // Under auto the raw SSE reaches the client and ends in [DONE]. Under always the
                // same request is aggregated into JSON content.
                Assert.Equal(expectSse, r.Body.EndsWith("data: [DONE]\n\n"));
                Assert.Equal(!expectSse, r.Body.Contains("\"content\":\"Echo: tell me a story\""));
            }
        }

        [Fact]
        public void KeepAliveOnlyStreamFallsBackToOneNonStreamRequest()
        {
            using (ProxyHost host = new ProxyHost(Upstream.Url))
            {
                // The stub sends only keep-alive comments. After the shortened first-event wait,
                // the proxy sends one non-stream request, which the stub answers normally.
                RawResponse r = host.PostJson("/v1/chat/completions", Chat("stub-keepalive", ""));
                Assert.Equal(200, r.Status);
                Assert.Contains("\"content\":\"Echo: tell me a story\"", r.Body);
                Assert.Contains("mode=sse\tevt=sse_fallback_first_event\t", host.WaitForLog("sse_fallback"));
            }
        }

        [Fact]
        public void StreamThatGoesSilentMidAnswerGives502WithoutPartialJson()
        {
            using (ProxyHost host = new ProxyHost(Upstream.Url))
            {
                // The stub sends the role chunk and "Echo: " and then goes silent. The idle
                // timeout must give a 502 with no piece of the partial answer.
                RawResponse r = host.PostJson("/v1/chat/completions", Chat("stub-stall", ""));
                Assert.Equal(502, r.Status);
                Assert.StartsWith("{\"error\":{\"message\":", r.Body);
                Assert.Contains("idle", r.Body);
                Assert.DoesNotContain("Echo", r.Body);
                Assert.Contains("evt=sse_broken_idle", host.WaitForLog("sse_broken"));
            }
        }

        [Fact]
        public void PlainJsonAnswerToAStreamRequestIsPassedThrough()
        {
            using (ProxyHost host = new ProxyHost(Upstream.Url))
            {
                // The content type without charset and the missing logprobs show that the stub's
                // body came through as sent, not rebuilt.
                RawResponse r = host.PostJson("/v1/chat/completions", Chat("stub-plain", ""));
                Assert.Equal(200, r.Status);
                Assert.Equal("application/json", r.Header("Content-Type"));
                Assert.Contains("\"model\":\"stub-plain\"", r.Body);
                Assert.DoesNotContain("logprobs", r.Body);
                Assert.Contains("evt=sse_passthrough", host.WaitForLog("sse_passthrough"));
            }
        }

        private static SseAggregationResult Aggregate(string sse)
        {
            // CreateHttp alone opens no connection, and the 60-second limits are far longer than
            // reading this in-memory stream.
            StreamWatchdog watchdog = new StreamWatchdog(WebRequest.CreateHttp("http://127.0.0.1:9/"), 60000, 60000, 60000);
            return SseAggregator.Aggregate(new MemoryStream(Encoding.UTF8.GetBytes(sse)), "requested", watchdog);
        }

        [Fact]
        public void AggregatorSkipsNoiseKeepsFirstIdAndLastUsage()
        {
            // Comments, event, id and retry lines, broken JSON and a non-object payload are
            // skipped, so only the three object events count. data: with no space and CRLF endings
            // are accepted too.
            string events = ": comment\n"
                + "event: message\r\nid: 7\r\nretry: 10\n"
                + "data: {broken json\n\n"
                + "data: \"not an object\"\n\n"
                + "data: {\"id\":\"first\",\"created\":111,\"choices\":[{\"delta\":{\"content\":\"He\"}}],\"usage\":{\"total_tokens\":1}}\r\n\r\n"
                + "data:{\"id\":\"second\",\"created\":222,\"model\":\"m2\",\"choices\":[{\"delta\":{\"content\":\"llo\"},\"finish_reason\":\"length\"}]}\n\n"
                + "data: {\"choices\":[],\"usage\":{\"total_tokens\":11}}\n\n";
            SseAggregationResult done = Aggregate(events + "data: [DONE]\n\n");
            Assert.True(done.Success);
            Assert.Equal(3, done.EventCount);
            // id and created come from the first event, model from the only event that has one,
            // and finish_reason and usage from the last that set them, so 11 replaces 1.
            Assert.Equal("{\"id\":\"first\",\"object\":\"chat.completion\",\"created\":111,\"model\":\"m2\",\"choices\":[{\"index\":0,"
                + "\"message\":{\"role\":\"assistant\",\"content\":\"Hello\"},\"finish_reason\":\"length\",\"logprobs\":null}],"
                + "\"usage\":{\"total_tokens\":11}}", Encoding.UTF8.GetString(done.Body));

            // Without data: [DONE] the stream counts as cut off, and no body is built.
            SseAggregationResult cut = Aggregate(events);
            Assert.False(cut.Success);
            Assert.Null(cut.Body);
        }
    }
}
