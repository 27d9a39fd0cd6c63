/*
 * Message object that holds InChunk and OutChunk, announces them through InChunkReady and
 * OutChunkReady, and offers Parse, Reset and SetCryptKey with an ENetCryptType. Every member whose
 * name starts with W returns GNetMsgBase, so those calls can be chained.
 */
using Garvotia.SGS.Net.Cryptography;
using System;

namespace Garvotia.SGS.Net
{
	public interface IGNetMsgBase
	{
		IGNetChunk InChunk { get; set; }

		IGNetChunk OutChunk { get; set; }

		event Action<GNetMsgBase> InChunkReady;

		event Action<GNetMsgBase> OutChunkReady;

		GNetMsgBase A();

		bool Parse();

		void R(INetStructure s);

		long RBI();

		byte RC();

		void Reset();

		float RF();

		int RI();

		byte[] RNPair(int expected_size);

		short RS();

		string RT();

		byte RU();

		uint RUI();

		ushort RUS();

		GNetMsgBase W(INetStructure s);

		GNetMsgBase WBI(long a);

		GNetMsgBase WBUI(ulong a);

		GNetMsgBase WC(byte a);

		GNetMsgBase WF(float a);

		GNetMsgBase WI(int a);

		GNetMsgBase WNPair(byte[] a);

		GNetMsgBase WS(short a);

		GNetMsgBase WT(string s);

		GNetMsgBase WU(byte a);

		GNetMsgBase WUI(uint a);

		GNetMsgBase WUS(ushort a);

		void SetCryptKey(ENetCryptType method);
	}
}
