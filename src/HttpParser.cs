/*
 * Validates and splits the header block from BufferedInput.ReadHeaderBlock into a ProxyRequest,
 * stopping at the first bad line with a message in error. The first line must be an origin-form
 * HTTP/1.x request line. Every later non-empty line becomes a header kept in arrival order, and
 * Content-Length and Transfer-Encoding are also copied into typed fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SelnoRen.AiProxy
{
    // ---- 请求头块解析：请求线 + header 行（不含请求体）----
    internal static class HttpParser
    {
        /// <summary>
        /// 请求线必须是 METHOD SP target SP HTTP/1.x，target 以 '/' 开头；header 行为 "Name: value"。
        /// 请求线或 header 行格式错误、Content-Length 不是 ≥0 的整数时返回 false 并写 error。
        /// </summary>
        public static bool TryParseHead(string headBlock, out ProxyRequest request, out string error)
        {
            request = null;
            error = null;
            string[] lines = (headBlock ?? string.Empty).Split('\n');

            // Split always yields at least one element, so a null or empty block fails here; a
            // doubled space gives an empty part and four parts, which also fails.
            string[] parts = lines[0].TrimEnd('\r').Split(' ');
            if (parts.Length != 3 || parts[0].Length == 0 || !IsToken(parts[0]))
            { error = "请求线非法"; return false; }
            string target = parts[1];
            string version = parts[2];
            if (target.Length == 0 || target[0] != '/')
            { error = "请求目标必须以 / 开头"; return false; }
            // Accepts exactly eight characters such as HTTP/1.1; HTTP/1.10 or HTTP/2 fail.
            if (version.Length != 8 || !version.StartsWith("HTTP/1.", StringComparison.Ordinal) || !char.IsDigit(version[7]))
            { error = "仅支持 HTTP/1.x"; return false; }

            ProxyRequest r = new ProxyRequest();
            r.Method = parts[0];
            int q = target.IndexOf('?');
            // For /v1/models?a=1, Path is /v1/models and Query keeps the '?' as ?a=1.
            r.Path = q >= 0 ? target.Substring(0, q) : target;
            r.Query = q >= 0 ? target.Substring(q) : string.Empty;

            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i].TrimEnd('\r');
                if (line.Length == 0) continue;
                int colon = line.IndexOf(':');
                // Rejects an empty name and a space before the colon, since space is not a token
                // character.
                if (colon <= 0 || !IsToken(line.Substring(0, colon)))
                { error = "请求头格式非法"; return false; }
                string name = line.Substring(0, colon);
                string value = line.Substring(colon + 1).Trim();
                r.Headers.Add(new KeyValuePair<string, string>(name, value));

                if (string.Equals(name, "Content-Length", StringComparison.OrdinalIgnoreCase))
                {
                    long length;
                    // NumberStyles.None admits only digits, so a sign, spaces or a value beyond
                    // long fail; a repeated header overwrites, leaving the last value.
                    if (!long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out length))
                    { error = "Content-Length 非法"; return false; }
                    r.DeclaredContentLength = length;
                }
                else if (string.Equals(name, "Transfer-Encoding", StringComparison.OrdinalIgnoreCase)
                    && value.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    r.Chunked = true;
                }
            }
            request = r;
            return true;
        }

        // HTTP token：可见 ASCII，且不含分隔符
        private static bool IsToken(string s)
        {
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c <= ' ' || c >= 0x7F || "()<>@,;:\\\"/[]?={}".IndexOf(c) >= 0) return false;
            }
            return true;
        }
    }
}
