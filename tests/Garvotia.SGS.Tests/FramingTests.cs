/*
 * Tests message framing in GNetMsgBase and GNetChunk: tickets written and read back, ciphers
 * applied on send and on parse, split and joined reads, a bad size, zlib inflation and logger
 * channels. Frame builds a message with WI, a body and A, then copies the out chunk. Feed appends
 * received bytes after the in chunk's end while keeping its read position, then calls Parse until
 * it returns false, counting the whole messages handed to InChunkReady. Each handler reads the
 * leading size and id with two RI calls before the body.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using Garvotia.SGS.Applogic;
using Garvotia.SGS.Net;
using Garvotia.SGS.Net.Cryptography;
using Garvotia.SGS.Net.Tickets;
using Xunit;

namespace Garvotia.SGS.Tests
{
    public class FramingTests
    {
        private static readonly ILogger silent = new ThreadSafeLogger();

        /// <summary>
        /// The copy is exactly OutChunk.Length bytes, the finished frame after A.
        /// </summary>
        private static byte[] Frame(int msg_id, Action<GNetMsgBase> body)
        {
            GNetMsgBase msg = new GNetMsgBase(silent);
            msg.WI(msg_id);
            body(msg);
            msg.A();
            byte[] bytes = new byte[msg.OutChunk.Length];
            Array.Copy(msg.OutChunk.GetBuffer(), bytes, bytes.Length);
            return bytes;
        }

        // Appends bytes as the socket thread does, then parses all that is whole.
        private static int Feed(GNetMsgBase reader, byte[] bytes, int offset, int count)
        {
            // The read position is saved and restored so unparsed bytes from an earlier Feed stay
            // next to be read while new bytes go after them.
            long position = reader.InChunk.Position;
            reader.InChunk.Position = reader.InChunk.Length;
            reader.InChunk.Write(bytes, offset, count);
            reader.InChunk.Position = position;
            int parsed = 0;
            // Looping until Parse reports no whole message lets one Feed deliver several messages
            // or none.
            while (reader.Parse())
                parsed++;
            return parsed;
        }

        [Fact]
        public void EveryTicketReadsBackAsWritten()
        {
            // Each pair holds a filled ticket and an empty one of the same type to read into;
            // values include a long above 32 bits, a negative id, non-ASCII text, an empty string
            // and a port above 32767.
            INetStructure[][] tickets =
            {
                new INetStructure[] { new SDebugAction { access = 3, timestamp = 1L << 40, fake_ID = -7, gamestate_ID = 9, command = "spin", parameters = "ü=1" }, new SDebugAction() },
                new INetStructure[] { new SDebugSetup { fake_ID = 4, gamestate_ID = 5, config = "c", gamestate = "" }, new SDebugSetup() },
                new INetStructure[] { new SPlayerInfo { RID = 1, ID = 2, target_ID = 3, target_location_ID = "lobby", SID = "s", unused = 4, game_instance = 5, access = 6, SInfo_addr_detected_by_server = 0x0100007F }, new SPlayerInfo() },
                new INetStructure[] { new SPlayerInstance { user_id = 8, gamestate_ID = 9, location_ID = "room" }, new SPlayerInstance() },
                new INetStructure[] { new STicketConnection { SAccess_ID = 42, SAccess_target_ID = 7, SAccess_target_location_ID = "lobby", SAccess_SID = "secret", SAccess_Group_ID = 3, SClientHost_addr_detected_by_server = 11, SServerHost_server_addr_connected_by_client = 12, SServerHost_server_port_connected_by_client = 65000 }, new STicketConnection() },
            };
            foreach (INetStructure[] pair in tickets)
            {
                byte[] written = Frame(GNetMsg.IGM_ACCESS, msg => msg.W(pair[0]));
                GNetMsgBase reader = new GNetMsgBase(silent);
                // The two RI calls skip the size and the id before R fills the empty ticket.
                reader.InChunkReady += msg => { msg.RI(); msg.RI(); msg.R(pair[1]); };
                Assert.Equal(1, Feed(reader, written, 0, written.Length));

                // Writing the read-back ticket must give the original frame's bytes, which checks
                // every field at once.
                Assert.Equal(written, Frame(GNetMsg.IGM_ACCESS, msg => msg.W(pair[1])));
            }
        }

        [Fact]
        public void ASelectedCipherEncryptsWhatIsSentAndDecryptsWhatIsParsed()
        {
            foreach (ENetCryptType method in new[] { ENetCryptType.ENetCryptXOR, ENetCryptType.ENetCryptAES })
            {
                GNetMsgBase msg = new GNetMsgBase(silent);
                // After SetCryptKey the same instance encrypts on A and decrypts on Parse, so the
                // frame is fed back to its own sender.
                msg.SetCryptKey(method);
                byte[] sent = null;
                msg.OutChunkReady += m => sent = new ArraySegment<byte>(m.OutChunk.GetBuffer(), 0, (int)m.OutChunk.Length).ToArray();
                msg.WI(GNetMsg.IGM_GAME_LOGIC_MESSAGE).WT("bet").WT("ten coins").A();
                Assert.DoesNotContain("ten coins", Encoding.ASCII.GetString(sent));

                string read = null;
                msg.InChunkReady += m => { m.RI(); m.RI(); read = m.RT() + " " + m.RT(); };
                // Parsing the encrypted frame must give back both texts, so decryption happens
                // before the handler reads.
                Assert.Equal(1, Feed(msg, sent, 0, sent.Length));
                Assert.Equal("bet ten coins", read);
            }
        }

        [Fact]
        public void ParseWaitsForASplitMessageAndTakesTwoFromOneRead()
        {
            byte[] first = Frame(GNetMsg.IGM_GAME_LOGIC_MESSAGE, msg => msg.WT("id").WT("data"));
            byte[] second = Frame(GNetMsg.IGM_PING, msg => { });
            List<string> seen = new List<string>();
            GNetMsgBase reader = new GNetMsgBase(silent);
            reader.InChunkReady += msg =>
            {
                int size = msg.RI();
                int id = msg.RI();
                seen.Add(id == GNetMsg.IGM_PING ? size + " ping" : size + " " + msg.RT() + " " + msg.RT());
            };

            // Only 10 bytes arrive, the size, the id and 2 bytes of the body, so Parse must wait;
            // the rest then completes one message.
            Assert.Equal(0, Feed(reader, first, 0, 10));
            Assert.Equal(1, Feed(reader, first, 10, first.Length - 10));

            byte[] both = new byte[first.Length + second.Length];
            first.CopyTo(both, 0);
            second.CopyTo(both, first.Length);
            // Both frames joined in one read must give two messages from one Feed.
            Assert.Equal(2, Feed(reader, both, 0, both.Length));

            // The size read by the handler is the whole frame's length, so a ping with no body
            // reads 8: 4 for the size field and 4 for the id.
            string text = first.Length + " id data";
            Assert.Equal(new[] { text, text, "8 ping" }, seen);
            // Once every whole message is parsed nothing is left in the in chunk.
            Assert.Equal(0, reader.InChunk.Length);
        }

        [Fact]
        public void ASizeUnderFourDropsWhatWasReceived()
        {
            GNetMsgBase reader = new GNetMsgBase(silent);
            int ready = 0;
            reader.InChunkReady += msg => ready++;
            // A size of 3 is less than the 4 bytes of the size field itself, so no frame can match
            // it; nothing is delivered and the received bytes are discarded.
            byte[] bad = { 3, 0, 0, 0, 1, 2, 3, 4 };

            Assert.Equal(0, Feed(reader, bad, 0, bad.Length));
            Assert.Equal(0, ready);
            Assert.Equal(0, reader.InChunk.Length);

            byte[] good = Frame(GNetMsg.IGM_PING, msg => { });
            // A good frame after the bad one still parses, so the reader is not left stuck.
            Assert.Equal(1, Feed(reader, good, 0, good.Length));
        }

        [Fact]
        public void UncompressInflatesZlibDataInPlace()
        {
            byte[] plain = Encoding.UTF8.GetBytes(new string('a', 500) + "end");
            MemoryStream compressed = new MemoryStream();
            // leaveOpen true keeps compressed usable after disposing the zlib stream, which writes
            // out the remaining compressed data.
            using (ZLibStream zlib = new ZLibStream(compressed, CompressionLevel.Optimal, true))
                zlib.Write(plain, 0, plain.Length);

            GNetChunk chunk = new GNetChunk();
            // The int 77 is a 4-byte header before the compressed data, and Position 4 marks where
            // that data starts.
            chunk.Write(77);
            chunk.Write(compressed.ToArray());
            chunk.Position = 4;
            chunk.Uncompress();

            // Expected result: the bytes from Position to the end are inflated in place, Position
            // stays 4, the length becomes 4 + 503 = 507 and the header still reads 77.
            Assert.Equal(4, chunk.Position);
            Assert.Equal(4 + plain.Length, chunk.Length);
            Assert.Equal(plain, chunk.ReadBytes(plain.Length));
            chunk.Position = 0;
            Assert.Equal(77, chunk.ReadInt());
        }

        /// <summary>
        /// Records each printed line so the test can count what one Log call produced.
        /// </summary>
        private class Channel : ILoggerChannel
        {
            public bool Enabled { get; set; }
            public List<string> Lines = new List<string>();
            public void Print(string msg) { Lines.Add(msg); }
        }

        private class Source : ILoggerSource
        {
            public string ClassName { get { return "Origin"; } }
        }

        [Fact]
        public void LoggerTagsEachChannelsLineWithTheSource()
        {
            ThreadSafeLogger logger = new ThreadSafeLogger();
            Channel one = new Channel(), two = new Channel();
            logger.AddChannel(one);
            logger.AddChannel(two);

            // One Log call must put exactly one line in each channel, holding the source's
            // ClassName in brackets and ending with a space and the message.
            logger.Log("hello", new Source());

            foreach (Channel channel in new[] { one, two })
            {
                string line = Assert.Single(channel.Lines);
                Assert.Contains("[Origin]", line);
                Assert.EndsWith(" hello", line);
            }
        }
    }
}
