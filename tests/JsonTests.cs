/*
 * These tests check the JsonValue parser and writer. Escapes and surrogate pairs must decode to
 * the right characters, numbers keep their raw text, and malformed input gives null with an error.
 * Set replaces an existing key in place, while new keys go at the end.
 */
using Xunit;

namespace SelnoRen.AiProxy.Tests
{
    public class JsonTests
    {
        [Fact]
        public void ParsesEscapesSurrogatesAndKeepsRawNumbers()
        {
            string error;
            JsonValue v = JsonValue.Parse(" {\"s\":\"a\\\"\\\\\\/\\b\\f\\n\\r\\t\\u4e2d\\ud83d\\ude00\",\"n\":[-0.5e+10,12345678901234567890],\"t\":true,\"z\":null} ", out error);
            Assert.Null(error);
            // The escaped pair d83d/de00 must become one code point, written here as U+1F600.
            Assert.Equal("a\"\\/\b\f\n\r\t中\U0001F600", v.Get("s").StringValue);
            Assert.Equal("-0.5e+10", v.Get("n").At(0).RawNumber);
            // Twenty digits overflow a long, so only the raw text keeps this value exact.
            Assert.Equal("12345678901234567890", v.Get("n").At(1).RawNumber);
            Assert.True(v.Get("t").BoolValue);
            Assert.Equal(JsonKind.Null, v.Get("z").Kind);
            Assert.Null(v.Get("missing"));
        }

        [Theory]
        [InlineData("")]
        [InlineData("{\"a\":1,}")]
        [InlineData("[1 2]")]
        [InlineData("{\"a\" 1}")]
        [InlineData("\"open")]
        [InlineData("\"bad \\x escape\"")]
        [InlineData("\"\\u12\"")]
        [InlineData("\"raw\ttab\"")]
        [InlineData("01")]
        [InlineData("1.")]
        [InlineData("-")]
        [InlineData("tru")]
        [InlineData("{} extra")]
        public void RejectsInvalidJson(string text)
        {
            string error;
            Assert.Null(JsonValue.Parse(text, out error));
            Assert.NotNull(error);
        }

        [Fact]
        public void SetReplacesInPlaceAndToJsonEscapes()
        {
            string error;
            JsonValue v = JsonValue.Parse("{\"model\":\"m\",\"stream\":false,\"n\":1}", out error);
            v.Set("stream", JsonValue.NewBool(true));
            v.Set("text", JsonValue.NewString("q\"\\\n\u0001中"));
            Assert.Equal("{\"model\":\"m\",\"stream\":true,\"n\":1,\"text\":\"q\\\"\\\\\\n\\u0001中\"}", v.ToJson());
            Assert.Equal("{\"error\":{\"message\":\"a\\\"b\",\"type\":\"t\"}}", Json.ErrorBody("t", "a\"b"));
        }
    }
}
