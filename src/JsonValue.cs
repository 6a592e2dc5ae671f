/*
 * A mutable JSON tree with a recursive-descent parser and a compact writer. Parse walks the text
 * with the nested Parser, whose shared Pos advances through every Read method, and builds nodes
 * with the same factories callers use; ToJson recurses through Write. Objects keep members in
 * insertion order and numbers keep their source text, so a parsed body can be edited with Set and
 * re-serialized without reordering members or changing number spelling.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SelnoRen.AiProxy
{
    // ---- 极简 JSON 树：解析 / 构造 / 紧凑序列化（零第三方依赖）----
    internal sealed class JsonValue
    {
        private JsonKind _kind;
        private string _text;  // String 的值；Number 的原始文本
        private bool _bool;
        private List<KeyValuePair<string, JsonValue>> _members; // Object：保持成员顺序
        private List<JsonValue> _items;                         // Array

        /// <summary>
        /// Only Object and Array get a list, which is how Count, Get, At and Write tell containers
        /// apart.
        /// </summary>
        private JsonValue(JsonKind kind)
        {
            _kind = kind;
            if (kind == JsonKind.Object) _members = new List<KeyValuePair<string, JsonValue>>();
            if (kind == JsonKind.Array) _items = new List<JsonValue>();
        }

        public JsonKind Kind { get { return _kind; } }

        /// <summary>String 节点的值，其它种类为 null。</summary>
        public string StringValue { get { return _kind == JsonKind.String ? _text : null; } }

        /// <summary>Number 节点的原始文本（不做数值转换，原样保留），其它种类为 null。</summary>
        public string RawNumber { get { return _kind == JsonKind.Number ? _text : null; } }

        /// <summary>
        /// False for any non-Bool node, so a string "true" does not count as true.
        /// </summary>
        public bool BoolValue { get { return _kind == JsonKind.Bool && _bool; } }

        /// <summary>数组元素数 / 对象成员数，其它种类为 0。</summary>
        public int Count
        {
            get
            {
                // Lists exist only on containers, so at most one of these is non-null.
                if (_items != null) return _items.Count;
                if (_members != null) return _members.Count;
                return 0;
            }
        }

        public static JsonValue NewObject() { return new JsonValue(JsonKind.Object); }
        public static JsonValue NewArray() { return new JsonValue(JsonKind.Array); }
        public static JsonValue NewNull() { return new JsonValue(JsonKind.Null); }

        public static JsonValue NewString(string s)
        {
            JsonValue v = new JsonValue(JsonKind.String);
            // Null becomes an empty string, so Write never sees a null _text for strings.
            v._text = s ?? string.Empty;
            return v;
        }

        /// <summary>
        /// The text is stored unchecked and written verbatim, so the caller must pass valid JSON
        /// number syntax.
        /// </summary>
        public static JsonValue NewNumber(string raw)
        {
            JsonValue v = new JsonValue(JsonKind.Number);
            v._text = raw;
            return v;
        }

        public static JsonValue NewNumber(long n)
        {
            // Invariant culture keeps the text free of locale formatting.
            return NewNumber(n.ToString(CultureInfo.InvariantCulture));
        }

        public static JsonValue NewBool(bool b)
        {
            JsonValue v = new JsonValue(JsonKind.Bool);
            v._bool = b;
            return v;
        }

        /// <summary>对象成员；不存在或不是对象时为 null。</summary>
        public JsonValue Get(string name)
        {
            if (_members == null) return null;
            for (int i = 0; i < _members.Count; i++)
            {
                // Linear ordinal search returning the first match; Set keeps names unique, so
                // there is never a second.
                if (string.Equals(_members[i].Key, name, StringComparison.Ordinal)) return _members[i].Value;
            }
            return null;
        }

        /// <summary>数组元素；越界或不是数组时为 null。</summary>
        public JsonValue At(int index)
        {
            if (_items == null || index < 0 || index >= _items.Count) return null;
            return _items[index];
        }

        /// <summary>同名成员原位替换，否则追加到末尾。</summary>
        public void Set(string name, JsonValue value)
        {
            // Only valid on Object nodes; on other kinds _members is null. Replacing in place
            // keeps the member's original position, so setting stream on an object whose second
            // member is stream leaves it second.
            for (int i = 0; i < _members.Count; i++)
            {
                if (string.Equals(_members[i].Key, name, StringComparison.Ordinal))
                {
                    _members[i] = new KeyValuePair<string, JsonValue>(name, value);
                    return;
                }
            }
            _members.Add(new KeyValuePair<string, JsonValue>(name, value));
        }

        public void Add(JsonValue value)
        {
            // Only valid on Array nodes.
            _items.Add(value);
        }

        // ---- 序列化（紧凑，无空白）----
        public string ToJson()
        {
            StringBuilder sb = new StringBuilder();
            Write(sb);
            return sb.ToString();
        }

        private void Write(StringBuilder sb)
        {
            switch (_kind)
            {
                case JsonKind.Object:
                    sb.Append('{');
                    for (int i = 0; i < _members.Count; i++)
                    {
                        if (i > 0) sb.Append(',');
                        WriteString(sb, _members[i].Key);
                        sb.Append(':');
                        _members[i].Value.Write(sb);
                    }
                    sb.Append('}');
                    break;
                case JsonKind.Array:
                    sb.Append('[');
                    for (int i = 0; i < _items.Count; i++)
                    {
                        if (i > 0) sb.Append(',');
                        _items[i].Write(sb);
                    }
                    sb.Append(']');
                    break;
                case JsonKind.String:
                    WriteString(sb, _text);
                    break;
                case JsonKind.Number:
                    // Raw text as stored, so 1.50 stays 1.50 rather than 1.5.
                    sb.Append(_text);
                    break;
                case JsonKind.Bool:
                    sb.Append(_bool ? "true" : "false");
                    break;
                default:
                    // Null is the only remaining kind.
                    sb.Append("null");
                    break;
            }
        }

        private static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < 0x20)
                        {
                            sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            sb.Append(c);
                        }
                        break;
                }
            }
            sb.Append('"');
        }

        // ---- 解析：非法 JSON 返回 null 并写 error ----
        public static JsonValue Parse(string text, out string error)
        {
            error = null;
            // Null input is an error; an empty string goes on and fails in ReadValue as an
            // unexpected end.
            if (text == null) { error = "空输入"; return null; }
            Parser p = new Parser(text);
            try
            {
                p.SkipWhitespace();
                JsonValue v = p.ReadValue();
                p.SkipWhitespace();
                // Rejects anything after the value other than whitespace, such as '{} x' or two
                // concatenated values.
                if (p.Pos != text.Length) throw new FormatException("多余字符，位置 " + p.Pos);
                return v;
            }
            catch (FormatException e)
            {
                error = e.Message;
                return null;
            }
        }

        private sealed class Parser
        {
            private readonly string _s;
            /// <summary>
            /// Index of the next unread char; public so Parse can check that the whole input was
            /// consumed.
            /// </summary>
            public int Pos;

            public Parser(string s) { _s = s; }

            private FormatException Error(string what)
            {
                return new FormatException(what + "，位置 " + Pos.ToString(CultureInfo.InvariantCulture));
            }

            public void SkipWhitespace()
            {
                while (Pos < _s.Length)
                {
                    char c = _s[Pos];
                    // Only the four JSON whitespace characters are skipped.
                    if (c != ' ' && c != '\t' && c != '\r' && c != '\n') break;
                    Pos++;
                }
            }

            public JsonValue ReadValue()
            {
                // End of input where a value is required, such as after ':' or on an empty
                // top-level string.
                if (Pos >= _s.Length) throw Error("意外结束");
                char c = _s[Pos];
                if (c == '{') return ReadObject();
                if (c == '[') return ReadArray();
                if (c == '"') return NewString(ReadString());
                // Dispatches on the first char; a leading '+' or '.' falls through to the
                // illegal-character error.
                if (c == '-' || (c >= '0' && c <= '9')) return NewNumber(ReadNumber());
                if (Match("true")) return NewBool(true);
                if (Match("false")) return NewBool(false);
                if (Match("null")) return NewNull();
                throw Error("非法字符");
            }

            private bool Match(string word)
            {
                // Ordinal comparison of word.Length chars at Pos; Pos moves only on a match.
                if (string.CompareOrdinal(_s, Pos, word, 0, word.Length) != 0) return false;
                Pos += word.Length;
                return true;
            }

            private JsonValue ReadObject()
            {
                JsonValue obj = NewObject();
                Pos++; // {
                SkipWhitespace();
                // The empty object is handled first so the loop can require a member name after
                // every '{' or ','.
                if (Pos < _s.Length && _s[Pos] == '}') { Pos++; return obj; }
                while (true)
                {
                    SkipWhitespace();
                    // After a comma the next token must be a name, so a trailing comma like
                    // {"a":1,} fails here.
                    if (Pos >= _s.Length || _s[Pos] != '"') throw Error("缺少成员名");
                    string name = ReadString();
                    SkipWhitespace();
                    if (Pos >= _s.Length || _s[Pos] != ':') throw Error("缺少冒号");
                    Pos++;
                    SkipWhitespace();
                    // Set means a repeated name replaces the earlier value in its first position:
                    // {"a":1,"a":2} parses to {"a":2}.
                    obj.Set(name, ReadValue());
                    SkipWhitespace();
                    if (Pos >= _s.Length) throw Error("对象未结束");
                    if (_s[Pos] == ',') { Pos++; continue; }
                    if (_s[Pos] == '}') { Pos++; return obj; }
                    throw Error("对象成员之间缺少逗号");
                }
            }

            private JsonValue ReadArray()
            {
                JsonValue arr = NewArray();
                Pos++; // [
                SkipWhitespace();
                if (Pos < _s.Length && _s[Pos] == ']') { Pos++; return arr; }
                while (true)
                {
                    SkipWhitespace();
                    // A trailing comma such as [1,] reaches ReadValue on ']' and fails as an
                    // illegal character.
                    arr.Add(ReadValue());
                    SkipWhitespace();
                    if (Pos >= _s.Length) throw Error("数组未结束");
                    if (_s[Pos] == ',') { Pos++; continue; }
                    if (_s[Pos] == ']') { Pos++; return arr; }
                    throw Error("数组元素之间缺少逗号");
                }
            }

            private string ReadString()
            {
                Pos++; // "
                StringBuilder sb = new StringBuilder();
                while (true)
                {
                    if (Pos >= _s.Length) throw Error("字符串未结束");
                    char c = _s[Pos++];
                    if (c == '"') return sb.ToString();
                    // Raw characters below U+0020 must be escaped in JSON strings, so they are
                    // rejected.
                    if (c < 0x20) throw Error("字符串含控制字符");
                    if (c != '\\') { sb.Append(c); continue; }
                    if (Pos >= _s.Length) throw Error("字符串未结束");
                    char e = _s[Pos++];
                    switch (e)
                    {
                        case '"': sb.Append('"'); break;
                        case '\\': sb.Append('\\'); break;
                        case '/': sb.Append('/'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'u':
                            // \uD83D\uDE00 这样的代理对逐个按 UTF-16 单元追加，自然拼成一个字符
                            int code;
                            if (Pos + 4 > _s.Length
                                || !int.TryParse(_s.Substring(Pos, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code))
                            {
                                throw Error("\\u 转义非法");
                            }
                            sb.Append((char)code);
                            Pos += 4;
                            break;
                        default:
                            throw Error("非法转义");
                    }
                }
            }

            // 数字按 JSON 语法校验，返回原始文本
            private string ReadNumber()
            {
                int start = Pos;
                if (_s[Pos] == '-') Pos++;
                // A leading zero takes no further integer digits: in '01' only '0' is read, and
                // the '1' then fails as a missing comma or trailing characters.
                if (Pos < _s.Length && _s[Pos] == '0') Pos++;
                else if (!ReadDigits()) throw Error("数字非法");
                if (Pos < _s.Length && _s[Pos] == '.')
                {
                    Pos++;
                    // At least one digit must follow '.' and the exponent marker, so '1.' and '1e'
                    // fail while '-0.5e+3' passes.
                    if (!ReadDigits()) throw Error("小数部分非法");
                }
                if (Pos < _s.Length && (_s[Pos] == 'e' || _s[Pos] == 'E'))
                {
                    Pos++;
                    if (Pos < _s.Length && (_s[Pos] == '+' || _s[Pos] == '-')) Pos++;
                    if (!ReadDigits()) throw Error("指数部分非法");
                }
                return _s.Substring(start, Pos - start);
            }

            private bool ReadDigits()
            {
                // Consumes a run of ASCII digits and reports whether there was at least one.
                int start = Pos;
                while (Pos < _s.Length && _s[Pos] >= '0' && _s[Pos] <= '9') Pos++;
                return Pos > start;
            }
        }
    }
}
