using System;
using System.IO;
using System.Text;

namespace GSPro
{
    /// <summary>
    /// Hands on each read of the socket at once: a StreamReader may wait to fill its buffer, and
    /// so hold back a complete JSON object until the next one comes.
    /// </summary>
    internal sealed class SocketTextReader : TextReader
    {
        private readonly Stream m_Stream;
        private readonly Decoder m_Decoder = Encoding.UTF8.GetDecoder();
        private readonly byte[] m_Bytes = new byte[4096];

        public SocketTextReader(Stream stream) => m_Stream = stream;

        public override int Read(char[] buffer, int index, int count)
        {
            int bytes, chars;
            do
            {
                // UTF-8 gives at most one char a byte.
                bytes = m_Stream.Read(m_Bytes, 0, Math.Min(count, m_Bytes.Length));
                chars = m_Decoder.GetChars(m_Bytes, 0, bytes, buffer, index);
            } while (chars == 0 && bytes > 0);
            return chars;
        }
    }
}
