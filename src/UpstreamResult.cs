/*
 * Carries one upstream call's outcome from UpstreamClient.Forward back to ProxyServer, which
 * copies its fields into the client response and the request log.
 */
namespace SelnoRen.AiProxy
{
    // ---- 转发结果 ----
    internal sealed class UpstreamResult
    {
        public int Status;
        public string Reason;
        public string ContentType;
        /// <summary>
        /// An empty body and the direct_ok event are defaults, so an unset result still writes and
        /// logs.
        /// </summary>
        public byte[] Body = new byte[0];
        public string LogEvent = "direct_ok"; // 结构化日志事件
        public string GatewayRequestId;       // 网关 X-Gw-Req-Id
        public string RetryAfter;             // 上游 Retry-After
        public string GatewayChain;
        public string GatewayDegraded;
        public bool IsProxyError;             // 代理自身失败
        public int LogEventCount;             // 聚合得到的 SSE 事件数
    }
}
