/*
 * These tests exercise the proxy's own HTTP handling before anything is forwarded: bad or
 * oversized requests, chunked bodies, Expect: 100-continue, the log line, and the parser and
 * header helpers. A rejection must come back as a JSON error with an exact Content-Length and
 * Connection: close. An oversized header block is the exception and gets no answer at all.
 */
using System;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace SelnoRen.AiProxy.Tests
{
    public class LocalHttpTests
    {
        /// <summary>
        /// In the chunked cases, zz is not hex, and abXX lacks the CRLF after the chunk data. The
        /// case with 5 and ab ends early, and the last one has no blank line after the 0 chunk.
        /// </summary>
        [Theory]
        [InlineData("GET /v2/models HTTP/1.1\r\n\r\n", 404)]
        [InlineData("GET /v1/../admin HTTP/1.1\r\n\r\n", 404)]
        [InlineData("DELETE /v1/models HTTP/1.1\r\n\r\n", 405)]
        [InlineData("GET /v1/models HTTP/1.1 x\r\n\r\n", 400)]
        [InlineData("GET v1/models HTTP/1.1\r\n\r\n", 400)]
        [InlineData("GET /v1/models HTTP/2.0\r\n\r\n", 400)]
        [InlineData("GET /v1/models HTTP/1.1\r\nNo colon here\r\n\r\n", 400)]
        [InlineData("POST /v1/models HTTP/1.1\r\nContent-Length: -5\r\n\r\n", 400)]
        [InlineData("POST /v1/models HTTP/1.1\r\nContent-Length: 10\r\n\r\nshort", 400)]
        [InlineData("POST /v1/models HTTP/1.1\r\nTransfer-Encoding: chunked\r\n\r\nzz\r\nab\r\n0\r\n\r\n", 400)]
        [InlineData("POST /v1/models HTTP/1.1\r\nTransfer-Encoding: chunked\r\n\r\n2\r\nabXX0\r\n\r\n", 400)]
        [InlineData("POST /v1/models HTTP/1.1\r\nTransfer-Encoding: chunked\r\n\r\n5\r\nab", 400)]
        [InlineData("POST /v1/models HTTP/1.1\r\nTransfer-Encoding: chunked\r\n\r\n2\r\nab\r\n0\r\n", 400)]
        [InlineData("POST /v1/models HTTP/1.1\r\nContent-Length: 1048577\r\n\r\n", 413)]
        [InlineData("POST /v1/models HTTP/1.1\r\nTransfer-Encoding: chunked\r\n\r\n100001\r\nabc", 413)]
        public void RejectedRequestsGetJsonErrorWithLengthAndClose(string request, int status)
        {
            // With a 1 MiB limit, 1048577 bytes is one byte over. The chunk size 100001 in hex is
            // the same 1048577, so both ways of sending a length give 413.
            using (ProxyHost host = new ProxyHost(Upstream.Url, "--max-body-mb", "1"))
            {
                RawResponse r = host.Send(request);
                Assert.Equal(status, r.Status);
                Assert.StartsWith("{\"error\":{\"message\":", r.Body);
                // Content-Length must equal the body's UTF-8 byte count, not its character count.
                Assert.Equal(Encoding.UTF8.GetByteCount(r.Body).ToString(), r.Header("Content-Length"));
                Assert.Equal("close", r.Header("Connection"));
            }
        }

        [Fact]
        public void HeaderBlockOverTheLimitDropsTheConnection()
        {
            using (ProxyHost host = new ProxyHost(Upstream.Url))
            {
                // A 70 KiB header line gets no reply, so nothing at all may be read back.
                RawResponse r = host.Send("GET /v1/models HTTP/1.1\r\nX-Big: " + new string('a', 70 * 1024) + "\r\n\r\n");
                Assert.Equal(string.Empty, r.Text);
            }
        }

        [Fact]
        public void ChunkedBodyIsDecodedAndForwardedWhole()
        {
            string json = "{\"model\":\"stub-echo\",\"messages\":[{\"role\":\"user\",\"content\":\"chunked hello\"}]}";
            using (ProxyHost host = new ProxyHost(Upstream.Url, "--stream-mode", "off"))
            {
                // The first chunk size 10 is hex for 16 and carries an extension to skip. The
                // second size is the rest of the JSON in hex, and a trailer follows the 0 chunk.
                // The log's in= must count only the decoded JSON bytes.
                RawResponse r = host.Send("POST /v1/chat/completions HTTP/1.1\r\nContent-Type: application/json\r\nTransfer-Encoding: chunked\r\n\r\n"
                    + "10;ext=1\r\n" + json.Substring(0, 16) + "\r\n" + (json.Length - 16).ToString("x") + "\r\n" + json.Substring(16)
                    + "\r\n0\r\nX-Trailer: t\r\n\r\n");
                Assert.Equal(200, r.Status);
                Assert.Contains("\"content\":\"Echo: chunked hello\"", r.Body);
                Assert.Contains("in=" + json.Length + "B", host.WaitForLog("evt=direct_ok"));
            }
        }

        [Fact]
        public void ExpectContinueIsAnsweredBeforeTheBodyIsRead()
        {
            using (ProxyHost host = new ProxyHost(Upstream.Url, "--stream-mode", "off"))
            using (TcpClient client = new TcpClient("127.0.0.1", host.Port))
            {
                client.ReceiveTimeout = 10000;
                NetworkStream stream = client.GetStream();
                byte[] head = Encoding.ASCII.GetBytes("POST /v1/chat/completions HTTP/1.1\r\nExpect: 100-continue\r\nContent-Length: 2\r\n\r\n");
                stream.Write(head, 0, head.Length);
                byte[] buffer = new byte[64];
                // The interim 100 Continue must arrive alone before any body byte is sent. Only
                // then is the two-byte body written and the final 200 read.
                int n = stream.Read(buffer, 0, buffer.Length);
                Assert.Equal("HTTP/1.1 100 Continue\r\n\r\n", Encoding.ASCII.GetString(buffer, 0, n));
                stream.Write(Encoding.ASCII.GetBytes("{}"), 0, 2);
                n = stream.Read(buffer, 0, buffer.Length);
                Assert.StartsWith("HTTP/1.1 200 OK", Encoding.ASCII.GetString(buffer, 0, n));
            }
        }

        [Fact]
        public void EachRequestAddsOneLogLineWithoutTheKey()
        {
            using (ProxyHost host = new ProxyHost(Upstream.Url))
            {
                RawResponse r = host.Send("GET /v1/models HTTP/1.1\r\nAuthorization: Bearer " + Upstream.Key + "\r\n\r\n");
                string log = host.WaitForLog("evt=direct_ok");
                Assert.Matches("^\\S+\tstatus=200\tt=\\d+ms\tin=0B\tout=" + Encoding.UTF8.GetByteCount(r.Body) + "B\tup="
                    + Upstream.Url.Substring(7) + "\tmode=direct\tevt=direct_ok\tevents=0\r\n$", log);
                Assert.DoesNotContain(Upstream.Key, log);
            }
        }

        [Fact]
        public void ParserSplitsTargetAndReadsHeadersCaseInsensitively()
        {
            ProxyRequest request;
            string error;
            // HTTP/1.0 is accepted here, though HTTP/2.0 is rejected above. Chunked counts inside
            // a comma list, in any letter case.
            Assert.True(HttpParser.TryParseHead("POST /v1/chat/completions?a=1&b=2 HTTP/1.0\r\ncontent-length: 5\r\nTRANSFER-ENCODING: gzip, Chunked\r\nX-E:\r\n", out request, out error));
            Assert.Equal("/v1/chat/completions", request.Path);
            Assert.Equal("?a=1&b=2", request.Query);
            Assert.Equal(5L, request.DeclaredContentLength);
            Assert.True(request.Chunked);
            Assert.Equal(string.Empty, request.GetHeader("x-e"));
            Assert.Null(request.GetHeader("Expect"));
        }

        [Fact]
        public void SanitizeDropsControlAndNonLatin1Characters()
        {
            Assert.Null(HeaderUtil.Sanitize(null));
            // The outer spaces go, CR, LF, NUL and tab are dropped, é stays as a Latin-1
            // character, and 中 is dropped as outside Latin-1.
            Assert.Equal("ab\u00e9c", HeaderUtil.Sanitize(" a\r\nb\u00e9\u0000\u4e2dc\t "));
        }
    }
}
