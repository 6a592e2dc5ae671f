/*
 * Reads an OpenAI-style chat completion event stream to its end and rebuilds it as one
 * non-streaming chat.completion JSON body. Meanwhile StreamWatchdog aborts the underlying
 * HttpWebRequest when the stream runs too long, yields no text in time or goes quiet. Aggregate
 * touches the watchdog on every read and marks it when the first text arrives, which switches it
 * from first-content timing to idle timing. Start must be called for the watchdog to check
 * anything, and Dispose stops its timer. Reason holds which limit fired, while read failures land
 * in ReadErrorType.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace SelnoRen.AiProxy
{
    // ---- 流式看门狗：总时长 / 首块 / 空闲时长超时则中止上游流 ----
    internal sealed class StreamWatchdog : IDisposable
    {
        private readonly HttpWebRequest _request;
        private readonly int _idleTimeoutMs;
        private readonly int _totalTimeoutMs;
        private readonly int _firstContentTimeoutMs;
        /// <summary>
        /// Started when the watchdog is constructed, so the total and first-content limits count
        /// from construction, not from Start.
        /// </summary>
        private readonly Stopwatch _total = Stopwatch.StartNew();
        /// <summary>
        /// Raw Stopwatch timestamp of the latest activity; accessed through Interlocked because
        /// timer callbacks run on pool threads.
        /// </summary>
        private long _lastActivityTicks;
        private Timer _timer;
        private string _reason;
        private volatile bool _firstContentSeen;
        private volatile bool _stopped;
        private readonly object _sync = new object();

        public StreamWatchdog(HttpWebRequest request, int idleTimeoutMs, int totalTimeoutMs, int firstContentTimeoutMs)
        {
            _request = request;
            _idleTimeoutMs = idleTimeoutMs;
            _totalTimeoutMs = totalTimeoutMs;
            _firstContentTimeoutMs = firstContentTimeoutMs;
            Touch();
        }

        public void Start()
        {
            // Checks every 100 ms, so a limit fires up to about 100 ms after it is passed.
            _timer = new Timer(Check, null, 100, 100);
        }

        public void Touch()
        {
            Interlocked.Exchange(ref _lastActivityTicks, Stopwatch.GetTimestamp());
        }

        // 见到第一块非空文本后置 true：此前按首块超时判定，此后按空闲超时判定
        public void MarkFirstContent()
        {
            _firstContentSeen = true;
            Touch();
        }

        public bool FirstContentSeen { get { return _firstContentSeen; } }

        public string Reason
        {
            get
            {
                lock (_sync)
                {
                    return _reason;
                }
            }
        }

        private void Check(object state)
        {
            if (_stopped)
            {
                return;
            }
            long nowTicks = Stopwatch.GetTimestamp();
            long lastTicks = Interlocked.Read(ref _lastActivityTicks);
            // Converts timestamp ticks to ms: with a Frequency of 10000000, a gap of 25000000
            // ticks is 2500 ms.
            double idleMs = (nowTicks - lastTicks) * 1000.0 / Stopwatch.Frequency;
            double totalMs = _total.Elapsed.TotalMilliseconds;
            string reason = null;
            // 优先级 total > first_event > idle
            if (totalMs > _totalTimeoutMs)
            {
                reason = "total";
            }
            else if (!_firstContentSeen && totalMs > _firstContentTimeoutMs)
            {
                reason = "first_event";
            }
            else if (_firstContentSeen && idleMs > _idleTimeoutMs)
            {
                reason = "idle";
            }
            if (reason == null)
            {
                return;
            }
            lock (_sync)
            {
                // Only the first limit to fire is kept; later ticks still call Abort but leave the
                // reason unchanged.
                if (_reason == null)
                {
                    _reason = reason; // 先记录原因再中止，确保超时语义优先于后续 IOException
                }
            }
            try
            {
                // Abort makes a pending read on the response stream throw, and Aggregate records
                // that exception as ReadErrorType.
                _request.Abort();
            }
            catch (Exception)
            {
            }
        }

        public void Dispose()
        {
            // Set before the timer is disposed, so any tick that starts afterwards returns without
            // aborting.
            _stopped = true;
            Timer timer = _timer;
            _timer = null;
            if (timer != null)
            {
                try { timer.Dispose(); } catch (Exception) { }
            }
        }
    }

    // ---- OpenAI chat.completion SSE 聚合：边读边拼接，读完拼 JSON ----
    internal sealed class SseAggregationResult
    {
        /// <summary>
        /// True only when [DONE] was seen and Body was built; an error object inside the stream
        /// doesn't clear it.
        /// </summary>
        public bool Success;
        public byte[] Body;
        /// <summary>
        /// Raw bytes received, counted before the stream is split into lines.
        /// </summary>
        public long BytesRead;
        public int EventCount;          // 非 [DONE] 的合法 data 事件数
        public int ContentEventCount;   // 非空文本块数
        public bool SawDone;            // [DONE] 已见
        public string UpstreamErrorMessage; // 流内 data 含 error 对象：非空 message 的原文（无 message 时为一句简短固定文案）
        public string ReadErrorType;    // 流读异常类型名（超时/中断），无异常时为 null
    }

    internal static class SseAggregator
    {
        /// <summary>
        /// throwOnInvalidBytes is false, so malformed UTF-8 becomes replacement characters instead
        /// of an exception.
        /// </summary>
        private static readonly Encoding Utf8NoBom = new UTF8Encoding(false, false);
        private const int MaxLineBytes = 4 * 1024 * 1024; // 单行上限：防止异常流无换行拖死内存

        // content 拼接：按到达顺序拼接全部非空 delta.content（缺失时取 message.content）文本块作为 message.content；
        // 未见 [DONE] 时不算成功。
        public static SseAggregationResult Aggregate(Stream stream, string requestModel, StreamWatchdog watchdog)
        {
            // Fields are filled in as the stream is read, so even a failed result carries the
            // counts reached so far.
            SseAggregationResult result = new SseAggregationResult();
            if (stream == null)
            {
                result.ReadErrorType = "NoStream";
                return result;
            }
            // Bytes collect here until an LF arrives, so a multi-byte UTF-8 character split across
            // two reads is decoded only once the whole line is present.
            MemoryStream lineBuffer = new MemoryStream(4096);
            byte[] raw = new byte[16 * 1024];
            string id = null;
            string model = requestModel;
            string created = null;
            StringBuilder content = new StringBuilder();
            string finishReason = null;
            JsonValue usage = null;
            bool done = false;
            try
            {
                while (!done)
                {
                    int n = stream.Read(raw, 0, raw.Length);
                    if (n <= 0)
                    {
                        break; // 上游关闭连接
                    }
                    result.BytesRead += n;
                    // Every read resets the idle clock, even one carrying no text; a stream
                    // sending only comments keeps idle from firing but not first_event.
                    watchdog.Touch();
                    for (int i = 0; i < n; i++)
                    {
                        byte b = raw[i];
                        if (b != 0x0A)
                        {
                            lineBuffer.WriteByte(b);
                            if (lineBuffer.Length > MaxLineBytes)
                            {
                                result.ReadErrorType = "LineTooLong";
                                return result;
                            }
                            continue;
                        }
                        // ---- 处理一行 ----
                        string line = Utf8NoBom.GetString(lineBuffer.GetBuffer(), 0, (int)lineBuffer.Length);
                        lineBuffer.SetLength(0);
                        line = line.TrimEnd('\r');
                        if (line.Length == 0 || line[0] == ':')
                        {
                            continue; // 空行 / 注释
                        }
                        if (!line.StartsWith("data:", StringComparison.Ordinal))
                        {
                            continue; // event:/id:/retry: 等非 data 行一律跳过
                        }
                        // Substring(5) removes data:, and Trim drops the optional space after the
                        // colon.
                        string data = line.Substring(5).Trim();
                        if (data.Length == 0)
                        {
                            continue;
                        }
                        if (string.Equals(data, "[DONE]", StringComparison.Ordinal))
                        {
                            done = true;
                            result.SawDone = true;
                            // Leaves the byte loop; done then ends the read loop, so any bytes
                            // after [DONE] are ignored.
                            break;
                        }
                        string parseError;
                        JsonValue root = JsonValue.Parse(data, out parseError);
                        if (root == null || root.Kind != JsonKind.Object)
                        {
                            continue; // 坏 JSON 事件：容错跳过，不影响其它事件
                        }
                        // Counts every JSON object event, whether or not it carries text.
                        result.EventCount++;
                        // The first id and created values are kept, while model takes the last
                        // non-empty value and starts as the request's model.
                        if (id == null)
                        {
                            id = StringMember(root, "id");
                        }
                        string m = StringMember(root, "model");
                        if (!string.IsNullOrEmpty(m))
                        {
                            model = m;
                        }
                        if (created == null)
                        {
                            created = NumberMember(root, "created");
                        }
                        JsonValue err = root.Get("error");
                        // Only the first error object is recorded; later ones are ignored.
                        if (err != null && err.Kind == JsonKind.Object && result.UpstreamErrorMessage == null)
                        {
                            string errMsg = StringMember(err, "message");
                            result.UpstreamErrorMessage = string.IsNullOrEmpty(errMsg) ? "上游返回 error 对象" : errMsg;
                        }
                        JsonValue choices = root.Get("choices");
                        if (choices != null && choices.Kind == JsonKind.Array && choices.Count > 0)
                        {
                            // Only choices[0] is read; any other choices are dropped.
                            JsonValue choice = choices.At(0);
                            if (choice != null && choice.Kind == JsonKind.Object)
                            {
                                string text = null;
                                JsonValue delta = choice.Get("delta");
                                if (delta != null && delta.Kind == JsonKind.Object)
                                {
                                    text = StringMember(delta, "content");
                                }
                                // delta 没有文本时退而取 choice.message.content，走同一条累加路
                                if (string.IsNullOrEmpty(text))
                                {
                                    JsonValue choiceMessage = choice.Get("message");
                                    if (choiceMessage != null && choiceMessage.Kind == JsonKind.Object)
                                    {
                                        text = StringMember(choiceMessage, "content");
                                    }
                                }
                                if (!string.IsNullOrEmpty(text))
                                {
                                    content.Append(text);
                                    result.ContentEventCount++;
                                    watchdog.MarkFirstContent();
                                }
                                // finish_reason and usage both keep the last value seen.
                                string finish = StringMember(choice, "finish_reason");
                                if (!string.IsNullOrEmpty(finish))
                                {
                                    finishReason = finish;
                                }
                            }
                        }
                        JsonValue use = root.Get("usage");
                        if (use != null && use.Kind == JsonKind.Object)
                        {
                            usage = use;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A read exception, including one caused by a watchdog abort, is recorded by type
                // name; the [DONE] test below still decides success.
                result.ReadErrorType = ex.GetType().Name;
            }
            if (!result.SawDone)
            {
                // A stream that ended, timed out or failed without [DONE] returns with no Body.
                return result; // 没见到 [DONE] 就不算成功
            }
            JsonValue completion = JsonValue.NewObject();
            // The fallback id is chatcmpl-selnoren- followed by the current Unix time in
            // milliseconds.
            completion.Set("id", JsonValue.NewString(string.IsNullOrEmpty(id)
                ? "chatcmpl-selnoren-" + UnixNowMilliseconds().ToString(CultureInfo.InvariantCulture)
                : id));
            completion.Set("object", JsonValue.NewString("chat.completion"));
            if (!string.IsNullOrEmpty(created))
            {
                // Keeps the upstream number's raw text, so its exact formatting passes through
                // unchanged.
                completion.Set("created", JsonValue.NewNumber(created));
            }
            else
            {
                completion.Set("created", JsonValue.NewNumber(UnixNowSeconds()));
            }
            completion.Set("model", JsonValue.NewString(model == null ? string.Empty : model));
            JsonValue choicesArray = JsonValue.NewArray();
            JsonValue choice0 = JsonValue.NewObject();
            choice0.Set("index", JsonValue.NewNumber(0L));
            JsonValue message = JsonValue.NewObject();
            message.Set("role", JsonValue.NewString("assistant"));
            message.Set("content", JsonValue.NewString(content.ToString()));
            choice0.Set("message", message);
            // finish_reason defaults to stop when no event carried one.
            choice0.Set("finish_reason", JsonValue.NewString(string.IsNullOrEmpty(finishReason) ? "stop" : finishReason));
            choice0.Set("logprobs", JsonValue.NewNull());
            choicesArray.Add(choice0);
            completion.Set("choices", choicesArray);
            if (usage != null)
            {
                completion.Set("usage", usage);
            }
            else
            {
                // Without upstream usage, all three token counts are 0, so the usage member is
                // always present.
                JsonValue usage0 = JsonValue.NewObject();
                usage0.Set("prompt_tokens", JsonValue.NewNumber(0L));
                usage0.Set("completion_tokens", JsonValue.NewNumber(0L));
                usage0.Set("total_tokens", JsonValue.NewNumber(0L));
                completion.Set("usage", usage0);
            }
            result.Body = Utf8NoBom.GetBytes(completion.ToJson());
            result.Success = true;
            return result;
        }

        /// <summary>
        /// Returns null for a missing member or one that isn't a JSON string, so callers only test
        /// for null or empty.
        /// </summary>
        private static string StringMember(JsonValue obj, string name)
        {
            JsonValue v = obj.Get(name);
            if (v == null || v.Kind != JsonKind.String)
            {
                return null;
            }
            return v.StringValue;
        }

        /// <summary>
        /// Returns the number's raw text rather than a parsed value.
        /// </summary>
        private static string NumberMember(JsonValue obj, string name)
        {
            JsonValue v = obj.Get(name);
            if (v == null || v.Kind != JsonKind.Number)
            {
                return null;
            }
            return v.RawNumber;
        }

        private static long UnixNowSeconds()
        {
            // The cast truncates toward zero, dropping the fraction of the current second.
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        private static long UnixNowMilliseconds()
        {
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }
    }
}
