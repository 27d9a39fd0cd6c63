/*
 * Tests the two message ciphers and the inactivity detector. The first test passes a 36-byte chunk
 * through each cipher and expects encryption to change it and decryption to restore it. The second
 * encrypts one message twice with one AES instance and expects two different ciphertexts that
 * still decrypt in order. The third times the detector's idle and resume events through semaphores
 * released by its handlers.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Garvotia.SGS.Applogic;
using Garvotia.SGS.Net;
using Garvotia.SGS.Net.Cryptography;
using Xunit;

namespace Garvotia.SGS.Tests
{
    public class CipherAndDetectorTests
    {
        [Fact]
        public void XorAndAesGiveBackWhatTheyEncrypt()
        {
            foreach (IGNetMsgCrypt cipher in new IGNetMsgCrypt[] { new GNetMsgXORCrypt(), new GNetMsgAESCrypt() })
            {
                GNetChunk chunk = new GNetChunk();
                // The int 36 and then 32 single bytes make a 4 + 32 = 36 byte chunk, which is the
                // count passed to Encrypt; plain is copied before encryption changes the buffer.
                chunk.Write(36);
                for (int i = 0; i < 32; i++)
                    chunk.Write((byte)i);
                byte[] plain = new byte[36];
                Array.Copy(chunk.GetBuffer(), plain, 36);

                cipher.Encrypt(chunk, 36);
                byte[] encrypted = new byte[chunk.Length];
                Array.Copy(chunk.GetBuffer(), encrypted, encrypted.Length);
                Assert.NotEqual(plain, encrypted);

                // Decrypt gets offset 0 and the same 36, and the result must equal plain byte for
                // byte, length included.
                cipher.Decrypt(chunk, 0, 36);
                byte[] decrypted = new byte[chunk.Length];
                Array.Copy(chunk.GetBuffer(), decrypted, decrypted.Length);
                Assert.Equal(plain, decrypted);
            }
        }

        [Fact]
        public void AesChainsTheIvFromOneMessageToTheNext()
        {
            GNetMsgAESCrypt cipher = new GNetMsgAESCrypt();
            byte[] plain = new byte[36];
            // Bytes 1 to 3 stay zero and bytes 4 to 35 count up, the same layout the first test
            // builds through the chunk.
            plain[0] = 36;
            for (int i = 4; i < 36; i++)
                plain[i] = (byte)i;

            // The same message is sent twice, and read back in order by the same instance.
            byte[][] sent = new byte[2][];
            for (int n = 0; n < 2; n++)
            {
                GNetChunk chunk = new GNetChunk();
                chunk.Write(plain);
                cipher.Encrypt(chunk, 36);
                sent[n] = new ArraySegment<byte>(chunk.GetBuffer(), 0, (int)chunk.Length).ToArray();
            }
            // Identical plaintexts giving different ciphertexts shows the second Encrypt did not
            // reuse the first one's IV.
            Assert.NotEqual(sent[0], sent[1]);

            foreach (byte[] bytes in sent)
            {
                GNetChunk received = new GNetChunk();
                received.Write(bytes);
                cipher.Decrypt(received, 0, 36);
                Assert.Equal(plain, new ArraySegment<byte>(received.GetBuffer(), 0, (int)received.Length).ToArray());
            }
        }

        [Fact]
        public void DetectorReportsIdleFromStartAndActivityAgain()
        {
            SemaphoreSlim inactive = new SemaphoreSlim(0), resumed = new SemaphoreSlim(0);
            // Built with 2; the sleep of 2.5 s before Start would make an event counted from
            // construction fire at once, so firing no sooner than 1.5 s after Start proves the
            // count starts there.
            using (InactivityDetector detector = new InactivityDetector(2))
            {
                detector.InactivityDetected += (s, e) => inactive.Release();
                Thread.Sleep(2500);
                Stopwatch since_start = Stopwatch.StartNew();
                detector.Start();

                // Idle time counts from Start, not from construction.
                Assert.True(inactive.Wait(5000));
                Assert.True(since_start.ElapsedMilliseconds >= 1500, "fired " + since_start.ElapsedMilliseconds + " ms after Start");

                // With no resume handler the detector still becomes active, so it can fire again.
                detector.ActivityTick();
                // Up to 6 s is allowed for a full idle period after the tick plus timer slack.
                Assert.True(inactive.Wait(6000));

                detector.ActivityResumeDetected += (s, e) => resumed.Release();
                // The detector is idle again after the second event, so this tick must now raise
                // ActivityResumeDetected through the newly attached handler.
                detector.ActivityTick();
                Assert.True(resumed.Wait(3000));
            }
        }
    }
}
