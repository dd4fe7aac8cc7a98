/*
 * Extends BinaryReader with readers for fixed-width, NUL-terminated, length-prefixed and UTF-16
 * strings, blobs, and date and time fields stored in binary records. Narrow text is decoded with
 * the encoding given at construction, or Encoding.Default when none is given.
 */
using System;
using System.IO;
using System.Text;

namespace ZenlaRio.Tools
{
    [CoverageExclude]
    public class nxReader : BinaryReader
    {
        private Encoding fEncoding;

        public nxReader(Stream input) : base(input)
        {
            fEncoding = Encoding.Default;
        }
        public nxReader(Stream input, Encoding encoding) : base(input, encoding)
        {
            fEncoding = encoding;
        }
        public string ReadString(int aLen)
        {
            Byte[] Buffer = ReadBytes(aLen);
            return fEncoding.GetString(Buffer, 0, Buffer.Length);
        }
        public string ReadNullString(int aLen)
        {
            Byte[] Buffer = ReadBytes(aLen);
            aLen = 0;
            // The string methods take aLen bytes from the stream whatever the text length, so the
            // position moves to the next field. The scan stops at the first zero byte, and a
            // buffer with no zero byte makes it throw IndexOutOfRangeException.
            while (Buffer[aLen++] != 0) { }
            return fEncoding.GetString(Buffer, 0, aLen - 1);

        }
        public string ReadWideString(int aLen)
        {
            Byte[] Buffer = ReadBytes(aLen);

            // Decodes aLen bytes as UTF-16 and cuts at the first NUL character. A short read at
            // the end of the stream leaves fewer than aLen bytes, and GetString then throws.
            string s = Encoding.Unicode.GetString(Buffer, 0, aLen);
            aLen = 0;
            while (s[aLen++] != 0) { }
            return s.Substring(0, aLen - 1);
        }
        public string ReadWideStringFixed(int aLen)
        {
            Byte[] Buffer = ReadBytes(aLen);
            string s = Encoding.Unicode.GetString(Buffer, 0, aLen);
            aLen = 0;
            while (s[aLen++] != 0) { }
            return s.Substring(0, aLen - 1);
        }
        public char ReadWideChar()
        {
            Byte[] Buffer = ReadBytes(2);

            return Encoding.Unicode.GetChars(Buffer, 0, 2)[0];
        }
        public string ReadShortString(int aLen)
        {
            Byte[] Buffer = ReadBytes(aLen);
            // The first byte holds the text length and the text follows it. All aLen bytes are
            // consumed, so the bytes 3, a, b, c, X, X with aLen 6 give "abc".
            return fEncoding.GetString(Buffer, 1, Buffer[0]);
        }

        public double ReadExtended()
        {
            Byte[] Buffer = ReadBytes(10);
            return 0;
        }

        public DateTime ReadDateTime()
        {
            double d;
            d = ReadDouble();
            // The sign of the stored double is dropped before conversion.
            if (d < 0)
            {
                d = -d;
            }

            return TypeConversions.DelphiDateTimeToDateTime(d);
        }

        public DateTime ReadDate()
        {
            return TypeConversions.DelphiDateToDateTime(ReadInt32());
        }
        public DateTime ReadTime()
        {
            return TypeConversions.DelphiTimeToDateTime(ReadInt32());
        }
        public byte[] ReadBlob()
        {
            // A 32-bit length prefix gives the byte count of the blob that follows.
            int ilen = ReadInt32();
            return ReadBytes(ilen);
        }

        /// <summary>
        /// Reads and sets the underlying stream's position directly.
        /// </summary>
        public long Position
        {
            get
            { return BaseStream.Position; }
            set
            { BaseStream.Position = value; }
        }
    }
}
