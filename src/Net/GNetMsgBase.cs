/*
 * Builds outgoing messages and splits incoming bytes into messages, using one chunk for each
 * direction. A message is a 4-byte size header, counted in the size, followed by fields. The first
 * W* call on an empty OutChunk reserves the header; A() then pads, fills in the size, optionally
 * encrypts and raises OutChunkReady. Parse runs on InChunk as bytes accumulate: once a whole
 * message is present it decrypts it in place, raises InChunkReady so handlers read fields with the
 * R* methods, and moves past it. SetCryptKey picks the cipher both directions share.
 */
using System;
using System.Text;

using Garvotia.SGS.Applogic;
using Garvotia.SGS.Net.Cryptography;

namespace Garvotia.SGS.Net
{
    public class GNetMsgBase : IGNetMsgBase, ILoggerSource
    {
        public IGNetChunk OutChunk { get; set; }
        public IGNetChunk InChunk { get; set; }

        public string ClassName { get { return "GNetMsgBase"; } }

        public event Action<GNetMsgBase> OutChunkReady;
        public event Action<GNetMsgBase> InChunkReady;

        private ILogger logger;

        [Flags]
        private enum ENetFlagsType
        {
            ENetTestIn = 1,
            ENetTestOut = 2,
            ENetCryptIn = 4,
            ENetCryptOut = 8,
            ENetLast = 0x10
        }

        /// <summary>
        /// A() and Parse test only the ENetCryptOut and ENetCryptIn bits.
        /// </summary>
        ENetFlagsType flags = ENetFlagsType.ENetLast;

        private IGNetMsgCrypt cryptMethod = new GNetMsgNoneCrypt();

        public GNetMsgBase(ILogger logger)
        {
            this.logger = logger;
            OutChunk = new GNetChunk();
            InChunk = new GNetChunk();
        }

        public GNetMsgBase A()
        {
            int size;
            int type;

            // Nothing has been written since the last send, so there is no message to finish.
            if (OutChunk.Position == 0)
                return this;

            if ((flags & ENetFlagsType.ENetCryptOut) > 0)
            {
                int padding = cryptMethod.GetChunkPadding;
                // Pads the bytes after the header to a multiple of the cipher block. For example,
                // Position 27 leaves 23 payload bytes; 23 % 16 = 7, so 9 zero bytes are added and
                // the payload becomes 32.
                if (padding > 0 && (OutChunk.Position - 4) % padding > 0)
                {
                    padding -= (int)(OutChunk.Position - 4) % padding;

                    while (padding-- > 0)
                        WC(0);
                }
            }

            // The size counts the header itself, so a message holding only a type int has size 8.
            size = (int)OutChunk.Position;

            OutChunk.Position = 0;
            OutChunk.Write(size);

            // The type is read back only to name the message in the log, and it is read before
            // Encrypt runs.
            OutChunk.Position = 4;
            type = OutChunk.ReadInt();

            if (GNetMsg.msg_names_static.ContainsKey(type))
            {
                logger.Log(String.Format("{0} {1} size: {2}", "-----> ", GNetMsg.msg_names_static[type], size), this);
            }

            OutChunk.Position = 0;
            OutChunk.SetLength(size);

            if ((flags & ENetFlagsType.ENetCryptOut) > 0)
                cryptMethod.Encrypt(OutChunk, size);

            // Subscribers take the finished chunk; TCPSocketThread queues a clone and then empties
            // OutChunk.
            if (OutChunkReady != null)
                OutChunkReady(this);

            return this;
        }

        public bool Parse()
        {
            int start = (int)InChunk.Position;
            bool result = false;

            // Fewer than 4 bytes cannot hold the size header yet, so the data waits for more.
            if (InChunk.Length - start >= 4)
            {
                int size = InChunk.ReadInt();
                InChunk.Position = start;

                // A size under 4 cannot cover its own header, and the stream can no longer be
                // framed, so the whole buffer is dropped.
                if (size < 4)
                {
                    logger.Log(String.Format("Invalid message size: {0}", size), this);
                    InChunk.SetLength(0);
                    InChunk.Position = 0;
                    InChunk.Reset();
                    return false;
                }

                // A partial message stays in place with Position at its start until more bytes
                // arrive.
                if (InChunk.Length - start >= size)
                {
                    if ((flags & ENetFlagsType.ENetCryptIn) > 0)
                    {
                        try
                        {
                            cryptMethod.Decrypt(InChunk, start, size);
                        }
                        catch (Exception ex)
                        {
                            logger.Log(ex.Message, this);
                            // Returns without trimming the buffer. For a chunk under 16 bytes, the
                            // AES Decrypt has already moved Position past it.
                            return false;
                        }
                    }

                    // Handlers read InChunk from the size header onward; Decrypt leaves Position
                    // at start.
                    if (InChunkReady != null)
                        InChunkReady(this);

                    // Position comes from size, not from how far the handlers read, so the next
                    // message is found either way.
                    InChunk.Position = start + size;
                    result = true;
                }
            }

            // Once every byte is consumed, the buffer is emptied so it does not grow across
            // messages.
            if (InChunk.Position == InChunk.Length)
            {
                InChunk.SetLength(0);
                InChunk.Position = 0;
            }

            InChunk.Reset();

            return result;
        }

        public void R(INetStructure s)
        {
            s.R(this);
        }


        public long RBI()
        {
            return InChunk.ReadLong();
        }

        public byte RC()
        {
            return InChunk.ReadByte();
        }

        public float RF()
        {
            return InChunk.ReadFloat();
        }

        public int RI()
        {
            return InChunk.ReadInt();
        }

        /// <summary>
        /// The length int is consumed even when it differs from expected_size; then null is
        /// returned and the payload is left unread.
        /// </summary>
        public byte[] RNPair(int expected_size)
        {
            int size = RI();

            if (size != expected_size)
                return null;

            return InChunk.ReadBytes(size);
        }

        public short RS()
        {
            return InChunk.ReadShort();
        }

        /// <summary>
        /// Reads WT's format: a length that counts a trailing NUL, the text bytes, then the NUL.
        /// For example, 4,'a','b','c',0 gives "abc"; a length of 0 means an empty string with
        /// nothing after it.
        /// </summary>
        public string RT()
        {
            int size = RI();

            if (size == 0)
                return "";

            string s = InChunk.ReadString(size - 1);

            // The NUL is skipped only if bytes remain.
            if (InChunk.Position < InChunk.Length)
                InChunk.ReadByte();

            return s;
        }

        public byte RU()
        {
            return InChunk.ReadByte();
        }

        public uint RUI()
        {
            return InChunk.ReadUnsignedInt();
        }

        public ushort RUS()
        {
            return InChunk.ReadUnsignedShort();
        }

        /// <summary>
        /// Both chunks are replaced, discarding any partial outgoing or incoming data; event
        /// subscribers stay attached.
        /// </summary>
        public void Reset()
        {
            OutChunk.Dispose();
            InChunk.Dispose();

            OutChunk = new GNetChunk();
            InChunk = new GNetChunk();
        }

        /// <summary>
        /// XOR and AES each install a new cipher instance, so AES starts with a fresh random key
        /// and zero IVs. Any other method than ENetCryptNone turns on both directions, and
        /// ENetCryptNone changes nothing.
        /// </summary>
        public void SetCryptKey(ENetCryptType method)
        {
            if (method == ENetCryptType.ENetCryptXOR)
                cryptMethod = new GNetMsgXORCrypt();

            if (method == ENetCryptType.ENetCryptAES)
                cryptMethod = new GNetMsgAESCrypt();

            if (method != ENetCryptType.ENetCryptNone)
                flags |= ENetFlagsType.ENetCryptIn | ENetFlagsType.ENetCryptOut;
        }


        /// <summary>
        /// Every writer puts a placeholder 0 into the size header when OutChunk is empty, so a
        /// message's first field lands at offset 4.
        /// </summary>
        public GNetMsgBase W(INetStructure s)
        {
            if (OutChunk.Position == 0)
                OutChunk.Write(0);

            s.W(this);

            return this;
        }

        public GNetMsgBase WBI(long a)
        {
            if (OutChunk.Position == 0)
                OutChunk.Write(0);

            OutChunk.Write(a);

            return this;
        }

        public GNetMsgBase WBUI(ulong a)
        {
            if (OutChunk.Position == 0)
            OutChunk.Write(0);

            OutChunk.Write(a);

            return this;
        }

        public GNetMsgBase WC(byte a)
        {
            return WU(a);
        }

        public GNetMsgBase WF(float a)
        {
            if (OutChunk.Position == 0)
                OutChunk.Write(0);

            OutChunk.Write(a);

            return this;
        }

        public GNetMsgBase WI(int a)
        {
            if (OutChunk.Position == 0)
                OutChunk.Write(0);

            OutChunk.Write(a);

            return this;
        }

        /// <summary>
        /// Writes the byte count and then the bytes, matching RNPair.
        /// </summary>
        public GNetMsgBase WNPair(byte[] a)
        {
            if (OutChunk.Position == 0)
                OutChunk.Write(0);

            WI(a.Length);
            OutChunk.Write(a);

            return this;
        }

        public GNetMsgBase WS(short a)
        {
            if (OutChunk.Position == 0)
                OutChunk.Write(0);

            OutChunk.Write(a);

            return this;
        }

        /// <summary>
        /// The length is the UTF-8 byte count plus one for the NUL, so non-ASCII text counts bytes,
        /// not chars. An empty string writes only 0, and s must not be null because its Length is
        /// read.
        /// </summary>
        public GNetMsgBase WT(string s)
        {
            if (OutChunk.Position == 0)
                OutChunk.Write(0);

            if (s.Length == 0)
            {
                OutChunk.Write(0);
            }
            else
            {
                byte[] bytes = Encoding.UTF8.GetBytes(s);

                OutChunk.Write(bytes.Length + 1);
                OutChunk.Write(bytes);
                OutChunk.Write((byte)0);
            }

            return this;
        }

        public GNetMsgBase WU(byte a)
        {
            if (OutChunk.Position == 0)
                OutChunk.Write(0);

            OutChunk.Write(a);

            return this;
        }

        public GNetMsgBase WUI(uint a)
        {
            if (OutChunk.Position == 0)
                OutChunk.Write(0);

            OutChunk.Write(a);

            return this;
        }

        public GNetMsgBase WUS(ushort a)
        {
            if (OutChunk.Position == 0)
                OutChunk.Write(0);

            OutChunk.Write(a);

            return this;
        }
    }

}
