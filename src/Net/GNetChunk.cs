/*
 * Holds incoming or outgoing bytes in one MemoryStream. A BinaryReader and a BinaryWriter share
 * its single Position, so every read or write moves the same cursor, and callers set Position
 * themselves to switch between appending and reading. Reset drops bytes already consumed, and
 * Uncompress inflates zlib data where it lies.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Garvotia.SGS.Net
{
    /// <summary>
    /// A growable byte buffer with a cursor over a MemoryStream. Numbers are little-endian.
    /// </summary>
    public class GNetChunk : IGNetChunk
    {
        private MemoryStream stream = new MemoryStream();
        private BinaryReader reader;
        private BinaryWriter writer;

        public GNetChunk()
        {
            // leaveOpen true keeps the reader and writer from closing the stream; Dispose closes
            // all three itself.
            reader = new BinaryReader(stream, Encoding.UTF8, true);
            writer = new BinaryWriter(stream, Encoding.UTF8, true);
        }

        public long Length { get { return stream.Length; } }

        public long Position
        {
            get { return stream.Position; }
            set { stream.Position = value; }
        }

        /// <summary>
        /// Indexes the raw array, which can be longer than Length; bytes past Length are not data.
        /// GetBuffer returns the same array.
        /// </summary>
        public byte this[int i]
        {
            get { return stream.GetBuffer()[i]; }
            set { stream.GetBuffer()[i] = value; }
        }

        public byte[] GetBuffer()
        {
            return stream.GetBuffer();
        }

        public void SetLength(long value)
        {
            stream.SetLength(value);
        }

        public byte ReadByte() { return reader.ReadByte(); }

        public byte[] ReadBytes(int count) { return reader.ReadBytes(count); }

        public float ReadFloat() { return reader.ReadSingle(); }

        public int ReadInt() { return reader.ReadInt32(); }

        public long ReadLong() { return reader.ReadInt64(); }

        public short ReadShort() { return reader.ReadInt16(); }

        public uint ReadUnsignedInt() { return reader.ReadUInt32(); }

        public ushort ReadUnsignedShort() { return reader.ReadUInt16(); }

        public string ReadString(int size)
        {
            // size counts bytes, not characters. At the end of the data, ReadBytes returns fewer
            // bytes and the string comes out shorter.
            return Encoding.UTF8.GetString(reader.ReadBytes(size));
        }

        public void Write(uint value) { writer.Write(value); }

        public void Write(ulong value) { writer.Write(value); }

        public void Write(ushort value) { writer.Write(value); }

        public void Write(int value) { writer.Write(value); }

        public void Write(long value) { writer.Write(value); }

        public void Write(short value) { writer.Write(value); }

        public void Write(float value) { writer.Write(value); }

        /// <summary>
        /// Writes the raw bytes only, with no length prefix.
        /// </summary>
        public void Write(byte[] buffer) { writer.Write(buffer); }

        public void Write(byte value) { writer.Write(value); }

        public void Write(byte[] buffer, int offset, int count) { writer.Write(buffer, offset, count); }

        /// <summary>
        /// Drops the bytes before Position and moves the rest to the front.
        /// </summary>
        public void Reset()
        {
            // For example, with Length 100 and Position 60, the 40 unread bytes move to 0..39,
            // Length becomes 40 and Position becomes 0.
            int rest = (int)(stream.Length - stream.Position);
            byte[] buffer = stream.GetBuffer();
            Buffer.BlockCopy(buffer, (int)stream.Position, buffer, 0, rest);
            stream.SetLength(rest);
            stream.Position = 0;
        }

        /// <summary>
        /// Inflates the zlib data from Position to the end in place; Position stays at its start.
        /// </summary>
        public void Uncompress()
        {
            long start = stream.Position;
            byte[] inflated;

            // Skips the two-byte zlib header; the deflate stream ends before the Adler-32 trailer.
            using (MemoryStream compressed = new MemoryStream(stream.GetBuffer(), (int)start + 2, (int)(stream.Length - start - 2)))
            using (DeflateStream inflater = new DeflateStream(compressed, CompressionMode.Decompress))
            using (MemoryStream output = new MemoryStream())
            {
                // The input stream reads straight from this chunk's buffer, so the inflated bytes
                // are copied out before that buffer is changed below. The Adler-32 trailer is not
                // checked.
                inflater.CopyTo(output);
                inflated = output.ToArray();
            }

            // The compressed bytes are cut off and replaced by the inflated ones. For example,
            // start 0 with data that inflates to 300 bytes leaves Length 300 and Position 0.
            stream.SetLength(start);
            stream.Write(inflated, 0, inflated.Length);
            stream.Position = start;
        }

        public object Clone()
        {
            GNetChunk clone = new GNetChunk();
            // Copies only the Length bytes, not the spare capacity; the clone starts at Position 0
            // whatever this chunk's Position is.
            clone.stream.Write(stream.GetBuffer(), 0, (int)stream.Length);
            clone.stream.Position = 0;
            return clone;
        }

        public void Dispose()
        {
            reader.Dispose();
            writer.Dispose();
            stream.Dispose();
        }
    }
}
