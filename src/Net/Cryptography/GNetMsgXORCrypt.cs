/*
 * XOR-masks a chunk in place with a 4-byte key drawn from a cryptographic random generator when
 * the instance is built. The first 4 bytes of each chunk are left untouched; masking starts at
 * offset 4 and cycles through the key. Since XOR undoes itself, Decrypt restores data only when
 * run with the same instance that encrypted it.
 */
using System.Security.Cryptography;

namespace Garvotia.SGS.Net.Cryptography
{
    public class GNetMsgXORCrypt : IGNetMsgCrypt
    {
        // XOR cipher key
        private byte[] XORKey{ get; set; }

        /// <summary>
        /// No padding is added, since the output is the same length as the input.
        /// </summary>
        public int GetChunkPadding { get { return 0;} }

        public GNetMsgXORCrypt()
        {
            XORKey = new byte[4];
            using (RandomNumberGenerator rnd = RandomNumberGenerator.Create ())
                rnd.GetBytes (XORKey);
        }

        public void Encrypt(IGNetChunk outChunk, int chunkSize)
        {
            int position = 4;
            int cipher_it = 0;

            // With chunkSize 10, bytes 4 to 9 are XORed with key bytes 0, 1, 2, 3, 0, 1.
            while(position < chunkSize)
                outChunk[position++] ^= XORKey[cipher_it++ % 4];
        }

        public void Decrypt(IGNetChunk inChunk, int startPosition, int chunkSize)
        {
            int cipher_it = 0, position = 4;

            // Same walk as Encrypt, shifted by startPosition, so the chunk may sit inside a larger
            // buffer; chunkSize is measured from startPosition.
            while(position < chunkSize)
                inChunk[startPosition + position++] ^= XORKey[cipher_it++ % 4];
        }
    }
}
