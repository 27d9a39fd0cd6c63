/*
 * Encrypts and decrypts whole message chunks in place with AES in CBC mode, leaving each chunk's
 * 4-byte size header readable. One random key serves both directions. Sending and receiving keep
 * separate IV chains that start at zero, and each message's final ciphertext block becomes the
 * next IV, so both ends must handle messages in the same order.
 */
using System;
using System.Security.Cryptography;
using System.IO;

namespace Garvotia.SGS.Net.Cryptography
{
    public class GNetMsgAESCrypt : IGNetMsgCrypt
    {
        byte[] aes_iv_e, aes_iv_d;

        private byte[] AESKey { get; set; }
        private RijndaelManaged aes_cbc { get; set; }

        public GNetMsgAESCrypt()
        {
            // 32 random bytes select AES-256; RijndaelManaged keeps its default 128-bit block,
            // which matches the 16-byte IVs.
            AESKey = new byte[32];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                rng.GetBytes(AESKey);

            aes_cbc = new RijndaelManaged();
            aes_cbc.Key = AESKey;
            // Chunks come already padded to GetChunkPadding, and Encrypt keeps chunkSize - 4 bytes.
            aes_cbc.Padding = PaddingMode.None;
            aes_iv_e = new byte[16];
            aes_iv_d = new byte[16];

            for (int i = 0; i < 16; i++)
            {
                aes_iv_e[i] = 0;
                aes_iv_d[i] = 0;
            }

            aes_cbc.IV = aes_iv_e;
        }

        public int GetChunkPadding { get { return 16; } }

        public void Encrypt(IGNetChunk outChunk, int chunkSize)
        {
            // Each message's last ciphertext block is the next message's IV, as Decrypt expects.
            aes_cbc.IV = aes_iv_e;
            // Skips the 4-byte size header. With no padding, the chunkSize - 4 bytes must be whole
            // blocks, which GNetMsgBase.A ensures: chunkSize 36 gives two 16-byte blocks.
            var encryptedMessage = aes_cbc.CreateEncryptor().TransformFinalBlock(outChunk.GetBuffer(), 4, chunkSize - 4);
            Array.Copy(encryptedMessage, encryptedMessage.Length - 16, aes_iv_e, 0, 16);
            outChunk.Position = 4;
            // Truncating to the header and writing the ciphertext replaces the plaintext with
            // bytes of equal length, so the size header stays valid.
            outChunk.SetLength(4);
            outChunk.Write(encryptedMessage, 0, chunkSize - 4);
            outChunk.Position = 0;
        }

        public void Decrypt(IGNetChunk inChunk, int startPosition, int chunkSize)
        {
            using (MemoryStream encryptedMessage = new MemoryStream())
            {
                encryptedMessage.Write(inChunk.GetBuffer(), startPosition + 4, chunkSize - 4);

                // Less than one block cannot be decrypted. Moving Position past the chunk before
                // throwing lets the next Parse call skip it.
                if (encryptedMessage.Length < 16)
                {
                    inChunk.Position = startPosition + chunkSize;
                    throw new Exception("AES Decrypt: tb.Length < 16");
                }

                using (MemoryStream nextIv = new MemoryStream())
                {
                    // The next IV is saved first; aes_iv_d is replaced only after it has served as
                    // this message's IV.
                    nextIv.Write(encryptedMessage.GetBuffer(), (int)encryptedMessage.Length - 16, 16);
                    aes_cbc.IV = aes_iv_d;
                    var decryptedMessage = aes_cbc.CreateDecryptor().TransformFinalBlock(encryptedMessage.GetBuffer(), 0, (int)encryptedMessage.Length);
                    aes_iv_d = nextIv.ToArray();
                    inChunk.Position = startPosition + 4;
                    inChunk.Write(decryptedMessage, 0, decryptedMessage.Length);
                    inChunk.Position = startPosition;
                }
            }
        }
    }
}
