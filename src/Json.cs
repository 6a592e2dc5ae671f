/*
 * Builds the small fixed JSON strings the proxy emits through JsonValue, so members come out in
 * the order they are Set.
 */
namespace SelnoRen.AiProxy
{
    // ---- 就绪文件行 / OpenAI 风格错误体：一律紧凑 JSON（ReadyFile.ExistsOk 按字面 "ok":true 判定）----
    internal static class Json
    {
        public static string ReadyOk(int port, int pid, string upstream)
        {
            JsonValue o = JsonValue.NewObject();
            o.Set("ok", JsonValue.NewBool(true));
            o.Set("port", JsonValue.NewNumber(port));
            o.Set("pid", JsonValue.NewNumber(pid));
            // A null upstream is written as an empty string, since NewString maps null to an empty
            // string.
            o.Set("upstream", JsonValue.NewString(upstream));
            return o.ToJson();
        }

        /// <summary>
        /// Carries only ok:false and the error text; port, pid and upstream are absent.
        /// </summary>
        public static string ReadyFail(string error)
        {
            JsonValue o = JsonValue.NewObject();
            o.Set("ok", JsonValue.NewBool(false));
            o.Set("error", JsonValue.NewString(error));
            return o.ToJson();
        }

        /// <summary>{"error":{"message":"…","type":"…"}}</summary>
        public static string ErrorBody(string type, string message)
        {
            JsonValue inner = JsonValue.NewObject();
            inner.Set("message", JsonValue.NewString(message));
            inner.Set("type", JsonValue.NewString(type));
            JsonValue o = JsonValue.NewObject();
            o.Set("error", inner);
            return o.ToJson();
        }
    }
}
