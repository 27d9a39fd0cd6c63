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
                chunk.Write(36);
                for (int i = 0; i < 32; i++)
                    chunk.Write((byte)i);
                byte[] plain = new byte[36];
                Array.Copy(chunk.GetBuffer(), plain, 36);

                cipher.Encrypt(chunk, 36);
                byte[] encrypted = new byte[chunk.Length];
                Array.Copy(chunk.GetBuffer(), encrypted, encrypted.Length);
                Assert.NotEqual(plain, encrypted);

                cipher.Decrypt(chunk, 0, 36);
                byte[] decrypted = new byte[chunk.Length];
                Array.Copy(chunk.GetBuffer(), decrypted, decrypted.Length);
                Assert.Equal(plain, decrypted);
            }
        }

        [Fact]
        public void AesDecryptChainsTheIvFromOneMessageToTheNext()
        {
            GNetMsgAESCrypt cipher = new GNetMsgAESCrypt();
            GNetChunk sent = new GNetChunk();
            sent.Write(68);
            for (int i = 0; i < 64; i++)
                sent.Write((byte)i);
            byte[] plain = new byte[68];
            Array.Copy(sent.GetBuffer(), plain, 68);
            cipher.Encrypt(sent, 68);

            // The 64 encrypted bytes arrive as two messages of a size field and 32 bytes each.
            for (int part = 0; part < 2; part++)
            {
                GNetChunk received = new GNetChunk();
                received.Write(36);
                received.Write(sent.GetBuffer(), 4 + part * 32, 32);
                cipher.Decrypt(received, 0, 36);
                Assert.Equal(new ArraySegment<byte>(plain, 4 + part * 32, 32), new ArraySegment<byte>(received.GetBuffer(), 4, 32));
            }
        }

        [Fact]
        public void DetectorReportsIdleFromStartAndActivityAgain()
        {
            SemaphoreSlim inactive = new SemaphoreSlim(0), resumed = new SemaphoreSlim(0);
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
                Assert.True(inactive.Wait(6000));

                detector.ActivityResumeDetected += (s, e) => resumed.Release();
                detector.ActivityTick();
                Assert.True(resumed.Wait(3000));
            }
        }
    }
}
