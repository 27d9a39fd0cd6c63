/*
 * Pass-through cipher: zero padding and empty Encrypt and Decrypt leave chunks unchanged;
 * GNetMsgBase uses it by default.
 */
namespace Garvotia.SGS.Net.Cryptography
{
    public class GNetMsgNoneCrypt : IGNetMsgCrypt
    {
        public int GetChunkPadding { get { return 0; } }

        public void Decrypt(IGNetChunk inChunk, int startPosition, int chunkSize) { }

        public void Encrypt(IGNetChunk outChunk, int chunkSize) { }

    }
}
