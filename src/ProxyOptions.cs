/*
 * Turns command-line arguments into a checked option set and layers optional environment-variable
 * timeout overrides on top. Parse first collects "--name value" and "--name=value" tokens into a
 * case-insensitive map and rejects unknown names. It then checks the required upstream and
 * ready-file values and the optional host, port, body limit and stream mode, returning null with a
 * message at the first failure. Anything not given keeps the constructor default. FindReadyFile is
 * a lenient pre-scan that runs before Parse, so a failure record can still be written when Parse
 * rejects the arguments.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace SelnoRen.AiProxy
{
    /// <summary>
    /// 命令行参数解析结果。
    /// 卡只从环境变量 ERP_AI_SEAT_KEY 读取，绝不接受命令行传卡。
    /// </summary>
    internal sealed class ProxyOptions
    {
        public const int DefaultMaxBodyMb = 32;
        /// <summary>
        /// 300000 ms is five minutes.
        /// </summary>
        public const int DefaultTotalTimeoutMs = 300000;

        private const int MinMaxBodyMb = 1;
        private const int MaxMaxBodyMb = 1024;
        private const string TimeoutOverrideEnvName = "SELNOREN_AI_PROXY_TIMEOUT_MS"; // 总上限覆盖（验收用）
        private const string StreamIdleTimeoutEnvName = "SELNOREN_AI_PROXY_STREAM_IDLE_TIMEOUT_MS";
        private const string StreamTotalTimeoutEnvName = "SELNOREN_AI_PROXY_STREAM_TOTAL_TIMEOUT_MS";
        private const string StreamFirstEventTimeoutEnvName = "SELNOREN_AI_PROXY_STREAM_FIRST_EVENT_TIMEOUT_MS";

        /// <summary>流式：连续多久无 SSE 事件判上游断流（超出则 502）</summary>
        public const int DefaultStreamIdleTimeoutMs = 60000;

        /// <summary>流式：总时长上限</summary>
        public const int DefaultStreamTotalTimeoutMs = 180000;

        /// <summary>流式：收到首个含 content 的 delta 前的总等待上限（超出则回退一次非流式）</summary>
        public const int DefaultStreamFirstEventTimeoutMs = 10000;

        public string Upstream;        // origin（必填，已规范为不带末尾 /）
        public string ReadyFile;       // 就绪文件绝对路径（必填）
        public string Host;            // 默认 127.0.0.1（仅允许环回）
        public int Port;               // 0 = 系统分配（默认）
        public int MaxBodyMb;          // 默认 32
        public int TotalTimeoutMs;     // 上游总超时上限

        public StreamModeOption StreamMode;   // 默认 Auto
        public int StreamIdleTimeoutMs;       // 两事件间最长间隔（SSE）
        public int StreamTotalTimeoutMs;      // 流式总时长（SSE）
        public int StreamFirstEventTimeoutMs; // 首 content 事件等待（SSE，超出回退非流式）

        public ProxyOptions()
        {
            Host = "127.0.0.1";
            Port = 0;
            MaxBodyMb = DefaultMaxBodyMb;
            TotalTimeoutMs = DefaultTotalTimeoutMs;

            StreamMode = StreamModeOption.Auto;
            StreamIdleTimeoutMs = DefaultStreamIdleTimeoutMs;
            StreamTotalTimeoutMs = DefaultStreamTotalTimeoutMs;
            StreamFirstEventTimeoutMs = DefaultStreamFirstEventTimeoutMs;
        }

        /// <summary>请求体上限（字节）。</summary>
        public long MaxBodyBytes
        {
            // Computed in long: the default 32 gives 33,554,432 bytes.
            get { return (long)MaxBodyMb * 1024L * 1024L; }
        }

        /// <summary>上游 authority（host[:port]，不含 /v1）。解析失败则退回 Upstream 原串（只含 scheme://host，不含卡/path）。</summary>
        public string UpstreamAuthority
        {
            get
            {
                try { return new Uri(Upstream).Authority; }
                catch (Exception) { return Upstream; }
            }
        }

        /// <summary>用法说明。规定退出码：2 已有实例运行 / 3 参数错误 / 4 席位卡缺失或非法 / 5 监听失败 / 6 其他启动错误。</summary>
        public static string Usage()
        {
            string nl = Environment.NewLine;
            return "ai-proxy.exe —— 星途·企业版 本地 AI 注入代理（环回）" + nl
                + nl
                + "用法：" + nl
                + "  ai-proxy.exe --upstream <origin> --ready-file <path> [--host 127.0.0.1] [--port 0] [--max-body-mb 32]" + nl
                + nl
                + "参数：" + nl
                + "  --upstream <origin>   上游 origin，例如 https://www.upstream-gateway.example" + nl
                + "  --ready-file <path>   就绪文件路径（UTF-8 JSON，代理启动成功后写入）" + nl
                + "  --host <address>      监听地址，仅允许环回（127.0.0.1 / localhost / ::1），默认 127.0.0.1" + nl
                + "  --port <0-65535>      监听端口，0 = 系统分配（默认 0）" + nl
                + "  --max-body-mb <1-1024> 请求体上限（MiB），默认 32" + nl
                + "  --stream-mode <mode> 上游流式模式：auto（默认，chat/completions 走 SSE 聚合）/ always / off（旧直通）" + nl
                + nl
                + "环境变量：" + nl
                + "  ERP_AI_SEAT_KEY       AI 席位卡（必填；禁止通过命令行传卡）" + nl
                + nl
                + "行为说明：" + nl
                + "  auto/always：POST /v1/chat/completions 上游改 stream:true + stream_options.include_usage:true，" + nl
                + "               本地聚合 SSE 后按 OpenAI 非流式 JSON 回给客户端（规避公网非流式 30s 硬超时）；" + nl
                + "               上游非 200/非 SSE 原样透传；首 content 事件前失败自动回退一次非流式；" + nl
                + "               已收到 content 后断流/超时 → 502，不返回半截 JSON。" + nl
                + "  off：保持旧的完整缓冲直通行为。" + nl
                + "  超时（SSE）：首 content 事件 10s、空闲 60s、总 180s。" + nl
                + nl
                + "退出码：0 正常退出 / 2 已有实例 / 3 参数错误 / 4 席位卡缺失或非法 / 5 监听失败 / 6 其他启动错误";
        }

        /// <summary>从参数里预读出就绪文件路径（对参数错误退出码也能写到正确的就绪文件上）。</summary>
        public static string FindReadyFile(string[] args)
        {
            // Accepts both "--ready-file=x" and "--ready-file x", and the first match wins. A
            // trailing "--ready-file" with no following token yields null.
            if (args == null) return null;
            for (int i = 0; i < args.Length; i++)
            {
                string token = args[i];
                if (token == null) continue;
                if (token.StartsWith("--ready-file=", StringComparison.OrdinalIgnoreCase))
                    return token.Substring("--ready-file=".Length);
                if (string.Equals(token, "--ready-file", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                    return args[i + 1];
            }
            return null;
        }

        /// <summary>解析命令行参数；非法参数返回 null 并写 error。</summary>
        public static ProxyOptions Parse(string[] args, out string error)
        {
            error = null;
            // Names compare case-insensitively, so "--UPSTREAM" and "--upstream" share one entry,
            // and a later duplicate overwrites an earlier one.
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < args.Length; i++)
            {
                string token = args[i];
                if (token == null || token.Length == 0) continue;
                if (!token.StartsWith("--", StringComparison.Ordinal))
                { error = "无法识别的参数：" + token; return null; }

                string name;
                string value;
                int eq = token.IndexOf('=');
                if (eq > 2)
                {
                    name = token.Substring(0, eq);
                    value = token.Substring(eq + 1);
                }
                else
                {
                    name = token;
                    if (i + 1 >= args.Length) { error = "参数缺少取值：" + token; return null; }
                    // The next token is consumed whatever it looks like, so "--host --port" makes
                    // "--port" the host value.
                    value = args[++i];
                }
                map[name] = value;
            }

            foreach (string known in map.Keys)
            {
                string k = known.ToLowerInvariant();
                if (k != "--upstream" && k != "--ready-file" && k != "--host" && k != "--port" && k != "--max-body-mb" && k != "--stream-mode" && k != "--help")
                { error = "未知参数：" + known; return null; }
            }

            ProxyOptions options = new ProxyOptions();

            string upstreamRaw;
            // A value that is only whitespace counts as missing.
            if (!map.TryGetValue("--upstream", out upstreamRaw) || string.IsNullOrEmpty(upstreamRaw.Trim()))
            { error = "缺少必填参数 --upstream <origin>"; return null; }
            string normalized;
            if (!TryNormalizeUpstream(upstreamRaw.Trim(), out normalized, out error)) return null;
            options.Upstream = normalized;

            string readyRaw;
            if (!map.TryGetValue("--ready-file", out readyRaw) || string.IsNullOrEmpty(readyRaw.Trim()))
            { error = "缺少必填参数 --ready-file <path>"; return null; }
            // A relative path is resolved against the current working directory.
            try { options.ReadyFile = Path.GetFullPath(readyRaw.Trim()); }
            catch (Exception e) { error = "ready-file 路径非法：" + e.GetType().Name; return null; }

            string host;
            if (map.TryGetValue("--host", out host))
            {
                host = host.Trim().ToLowerInvariant();
                // "LOCALHOST" is lowercased first and then mapped to IPv4, so IPv6 listening needs
                // an explicit "::1".
                if (host == "localhost") host = "127.0.0.1";
                if (host != "127.0.0.1" && host != "::1")
                { error = "--host 仅允许环回地址（127.0.0.1 / localhost / ::1）"; return null; }
                options.Host = host;
            }

            string portRaw;
            if (map.TryGetValue("--port", out portRaw))
            {
                int port;
                // NumberStyles.None accepts digits only, so "+80" or "-1" fail to parse rather
                // than being range-checked.
                if (!int.TryParse(portRaw.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out port) || port < 0 || port > 65535)
                { error = "--port 必须是 0-65535 之间的整数"; return null; }
                options.Port = port;
            }

            string bodyRaw;
            if (map.TryGetValue("--max-body-mb", out bodyRaw))
            {
                int mb;
                if (!int.TryParse(bodyRaw.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out mb) || mb < MinMaxBodyMb || mb > MaxMaxBodyMb)
                { error = "--max-body-mb 必须是 1-1024 之间的整数（MiB）"; return null; }
                options.MaxBodyMb = mb;
            }

            string streamModeRaw;
            if (map.TryGetValue("--stream-mode", out streamModeRaw))
            {
                string sm = streamModeRaw.Trim().ToLowerInvariant();
                if (sm == "auto") options.StreamMode = StreamModeOption.Auto;
                else if (sm == "always") options.StreamMode = StreamModeOption.Always;
                else if (sm == "off") options.StreamMode = StreamModeOption.Off;
                else { error = "--stream-mode 只能是 auto / always / off"; return null; }
            }

            // Environment overrides run after the command line and apply even though no
            // command-line flag sets these timeouts.
            ApplyTimeoutOverride(options);
            ApplyStreamTimeoutOverrides(options);
            return options;
        }

        private static void ApplyStreamTimeoutOverrides(ProxyOptions options)
        {
            // Idle 100 to 600000 ms, total 100 to 3600000 ms, first content event 50 to 600000 ms.
            options.StreamIdleTimeoutMs = ReadTimeoutEnv(StreamIdleTimeoutEnvName, options.StreamIdleTimeoutMs, 100, 600000);
            options.StreamTotalTimeoutMs = ReadTimeoutEnv(StreamTotalTimeoutEnvName, options.StreamTotalTimeoutMs, 100, 3600000);
            options.StreamFirstEventTimeoutMs = ReadTimeoutEnv(StreamFirstEventTimeoutEnvName, options.StreamFirstEventTimeoutMs, 50, 600000);
        }

        /// <summary>
        /// An unset, unparsable or out-of-range value silently keeps the default: an idle value of
        /// "50" is below 100, so 60000 stays. NumberStyles.Integer allows a sign and surrounding
        /// whitespace.
        /// </summary>
        private static int ReadTimeoutEnv(string name, int defaultValue, int min, int max)
        {
            try
            {
                string raw = Environment.GetEnvironmentVariable(name);
                if (string.IsNullOrEmpty(raw)) return defaultValue;
                int v;
                if (int.TryParse(raw.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) && v >= min && v <= max)
                    return v;
            }
            catch (Exception) { }
            return defaultValue;
        }

        /// <summary>
        /// 上游参数校验：只能 http/https，无 userinfo/query/fragment，路径不允许包含 ..；
        /// 规范化为 scheme://host[:port] 加去掉尾部 / 的路径（默认端口省略）。
        /// </summary>
        private static bool TryNormalizeUpstream(string raw, out string normalized, out string error)
        {
            normalized = null;
            error = null;
            Uri uri;
            if (!Uri.TryCreate(raw, UriKind.Absolute, out uri))
            { error = "--upstream 不是合法的绝对 URI"; return false; }

            if (uri.Scheme != "http" && uri.Scheme != "https")
            { error = "--upstream 仅支持 http/https"; return false; }

            if (!string.IsNullOrEmpty(uri.UserInfo))
            { error = "--upstream 不允许包含用户名/口令"; return false; }

            if (!string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
            { error = "--upstream 只能是 origin（不能带 query/fragment）"; return false; }

            string path = uri.AbsolutePath ?? "/";
            // The root path "/" trims to empty, so a bare origin gets no trailing slash.
            path = path.TrimEnd('/');
            if (path.IndexOf("..", StringComparison.Ordinal) >= 0)
            { error = "--upstream 路径不允许包含 .."; return false; }

            // authority = host[:port]；默认端口省略
            string authority = uri.Scheme + "://" + uri.Host + (uri.IsDefaultPort ? string.Empty : ":" + uri.Port.ToString(CultureInfo.InvariantCulture));
            normalized = authority + (path.Length == 0 ? string.Empty : path);
            return true;
        }

        /// <summary>验收专用：总超时上限可用环境变量覆盖（不触达上游，不影响卡）。只接受 100-1800000ms。</summary>
        private static void ApplyTimeoutOverride(ProxyOptions options)
        {
            try
            {
                string raw = Environment.GetEnvironmentVariable(TimeoutOverrideEnvName);
                if (string.IsNullOrEmpty(raw)) return;
                int ms;
                // The range is 100 ms to 1800000 ms (30 minutes); anything else keeps 300000.
                if (int.TryParse(raw.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out ms)
                    && ms >= 100 && ms <= 1800000)
                {
                    options.TotalTimeoutMs = ms;
                }
            }
            catch (Exception) { /* 读不到就保持默认 */ }
        }
    }
}
