/*
 * Message encryption choices: XOR, AES or none, each with a fixed numeric value.
 */
namespace Garvotia.SGS.Net.Cryptography
{
	public enum ENetCryptType
	{
		ENetCryptXOR,
		ENetCryptAES = 18,
		ENetCryptNone = 22
	}
}
