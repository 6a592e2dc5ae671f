namespace SelnoRen.AiProxy
{
    // ---- --stream-mode：chat/completions 是否改走上游 SSE 聚合 ----
    internal enum StreamModeOption
    {
        Auto,   // 默认：客户端没要 stream 时走 SSE 聚合
        Always, // 客户端要了 stream 也聚合
        Off     // 旧的完整缓冲直通
    }
}
