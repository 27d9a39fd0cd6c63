/*
 * Encrypts an outgoing chunk or decrypts part of an incoming one, and reports chunk padding.
 */
using Garvotia.SGS.Net;

namespace Garvotia.SGS.Net.Cryptography
{
	public interface IGNetMsgCrypt
	{
		int GetChunkPadding
		{
			get;
		}

		void Encrypt(IGNetChunk outChunk, int chunkSize);

		void Decrypt(IGNetChunk inChunk, int startPosition, int chunkSize);
	}
}
