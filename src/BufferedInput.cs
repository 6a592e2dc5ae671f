/*
 * Reads a client connection through one fixed buffer so the header block can be scanned byte by
 * byte while bytes read past the blank line stay buffered for the body. Every reader goes through
 * Fill and shares _pos and _len, so calls must run in stream order from one thread.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace SelnoRen.AiProxy
{
    // ---- 客户端连接上的读缓冲：请求头之后多读到的字节留给请求体 ----
    internal sealed class BufferedInput
    {
        /// <summary>
        /// Code page 28591 is ISO-8859-1, which maps every byte to the char of the same value, so
        /// header bytes survive decoding one to one.
        /// </summary>
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        private readonly Stream _stream;
        private readonly byte[] _buffer;
        private int _pos;
        private int _len;

        public BufferedInput(Stream stream, int bufferSize)
        {
            _stream = stream;
            _buffer = new byte[bufferSize];
        }

        // 缓冲为空时从流里补一次；流结束返回 false
        private bool Fill()
        {
            if (_pos < _len) return true;
            // Both indexes are reset before Read, so the buffer reads as empty if the stream ends
            // or throws.
            _pos = 0;
            _len = 0;
            int n = _stream.Read(_buffer, 0, _buffer.Length);
            if (n <= 0) return false;
            _len = n;
            return true;
        }

        public int ReadByte()
        {
            if (!Fill()) return -1;
            return _buffer[_pos++];
        }

        /// <summary>
        /// 读到空行为止的请求线 + header 行（Latin-1），不含结尾空行；空行之前连接就结束返回 null；
        /// 超过 limitBytes 仍没有空行抛 InvalidDataException。
        /// </summary>
        public string ReadHeaderBlock(int limitBytes)
        {
            MemoryStream block = new MemoryStream(1024);
            int lineLength = 0; // 当前行已读字节（不含 CR）
            while (true)
            {
                int b = ReadByte();
                if (b < 0) return null;
                if (b == '\n')
                {
                    // A CRLF-only line reaches LF with lineLength 0 because CR is not counted. For
                    // 'Host: x\r\n\r\n' the returned block ends with 'Host: x\r\n\r': the
                    // terminating CR is kept, the final LF is not, and the parser trims that CR
                    // away.
                    if (lineLength == 0)
                    {
                        return Latin1.GetString(block.GetBuffer(), 0, (int)block.Length);
                    }
                    lineLength = 0;
                }
                else if (b != '\r')
                {
                    lineLength++;
                }
                block.WriteByte((byte)b);
                // The check runs after each write, so a block of exactly limitBytes bytes is
                // allowed.
                if (block.Length > limitBytes) throw new InvalidDataException("请求头超过 " + limitBytes + " 字节");
            }
        }

        /// <summary>恰好读 count 字节；流提前结束抛 EndOfStreamException。</summary>
        public byte[] ReadExact(int count)
        {
            byte[] result = new byte[count];
            int done = 0;
            while (done < count)
            {
                if (!Fill()) throw new EndOfStreamException();
                int n = Math.Min(count - done, _len - _pos);
                Buffer.BlockCopy(_buffer, _pos, result, done, n);
                _pos += n;
                done += n;
            }
            return result;
        }

        /// <summary>读一行（去掉 CRLF 或单独 LF）；流结束返回 null；超过 maxBytes 抛 InvalidDataException。</summary>
        public string ReadAsciiLine(int maxBytes)
        {
            StringBuilder sb = new StringBuilder();
            while (true)
            {
                int b = ReadByte();
                if (b < 0) return null;
                if (b == '\n') break;
                sb.Append((char)b);
                // maxBytes + 1 leaves room for the trailing CR stripped after the loop; the check
                // after the loop applies the real limit to the line without it.
                if (sb.Length > maxBytes + 1) throw new InvalidDataException("行超过 " + maxBytes + " 字节");
            }
            if (sb.Length > 0 && sb[sb.Length - 1] == '\r') sb.Length--;
            if (sb.Length > maxBytes) throw new InvalidDataException("行超过 " + maxBytes + " 字节");
            return sb.ToString();
        }

        /// <summary>丢弃至多 count 字节（先丢缓冲里的），流结束或超过 timeoutMs 即停。</summary>
        public void Drain(long count, int timeoutMs)
        {
            Stopwatch sw = Stopwatch.StartNew();
            long left = count;
            // Elapsed time is checked only between reads, so a Read that is already blocking is
            // not cut short; a count of 0 or less drains nothing.
            while (left > 0 && sw.ElapsedMilliseconds < timeoutMs)
            {
                if (!Fill()) return;
                int n = (int)Math.Min(left, _len - _pos);
                _pos += n;
                left -= n;
            }
        }
    }
}
