using System.Text;

namespace SelnoRen.AiProxy
{
    internal static class HeaderUtil
    {
        /// <summary>
        /// 响应头取值清洗：去掉 CR/LF 等控制字符和 U+00FF 以上的字符（响应头按 Latin-1 写出），再 trim。null 仍为 null。
        /// </summary>
        public static string Sanitize(string value)
        {
            if (value == null) return null;
            StringBuilder sb = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (char.IsControl(c) || c > '\u00FF') continue;
                sb.Append(c);
            }
            return sb.ToString().Trim();
        }
    }
}
