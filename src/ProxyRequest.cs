/*
 * Holds one parsed client request: HttpParser fills method, path, query and headers, and the body
 * is set afterwards.
 */
using System;
using System.Collections.Generic;

namespace SelnoRen.AiProxy
{
    // ---- 解析后的本地请求 ----
    internal sealed class ProxyRequest
    {
        public string Method;
        public string Path;                 // 请求目标中 '?' 之前的部分
        public string Query = string.Empty; // '?' 及之后的部分，原样转发；没有时为空串
        /// <summary>
        /// Kept as an ordered list so duplicate names and arrival order survive.
        /// </summary>
        public readonly List<KeyValuePair<string, string>> Headers = new List<KeyValuePair<string, string>>();
        public bool Chunked;                      // Transfer-Encoding 含 chunked
        public long DeclaredContentLength = -1L;  // Content-Length，缺省 -1
        public byte[] Body;                       // 由 HandleClient 读完后填入

        /// <summary>按名称取第一个请求头（忽略大小写），不存在返回 null。</summary>
        public string GetHeader(string name)
        {
            // Linear case-insensitive scan; with duplicates, only the earliest value is returned.
            for (int i = 0; i < Headers.Count; i++)
            {
                if (string.Equals(Headers[i].Key, name, StringComparison.OrdinalIgnoreCase)) return Headers[i].Value;
            }
            return null;
        }
    }
}
