/*
 * Positioned byte buffer for message data, with typed reads and writes of integers, floats,
 * strings and byte arrays, plus control of length and position, indexed byte access, cloning and
 * decompression. It implements IDisposable.
 */
using System;
namespace Garvotia.SGS.Net
{
    public interface IGNetChunk : IDisposable
    {
        byte[] GetBuffer();
       long Length { get; }
        byte ReadByte();

        byte[] ReadBytes(int count);

        float ReadFloat();

        int ReadInt();

        long ReadLong();

        short ReadShort();

        /// <summary>
        /// Takes an explicit size, so the caller must know the string's size before reading.
        /// </summary>
        string ReadString(int size);

        uint ReadUnsignedInt();

        ushort ReadUnsignedShort();

        void Reset();

        void Uncompress();

        void Write(uint value);

        void Write(ulong value);

        void Write(ushort value);

        void Write(int value);

        void Write(long value);

        void Write(short value);

        void Write(float value);

        void Write(byte[] buffer);


        void Write(byte value);
        /// <summary>
        /// Writes only count bytes starting at offset, unlike the whole-array overload above.
        /// </summary>
        void Write(byte[] buffer, int offset, int count);


        void SetLength(long value);

        long Position { get; set; }
        object Clone();
        byte this[int i] { get; set; }
    }
}
