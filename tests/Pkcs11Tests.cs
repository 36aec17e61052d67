/*
 * Drives Pkcs11Wrapper, and the ZalsaNia Pkcs11Service and Pkcs11Factory built on it, against the
 * SoftHSM module prepared by Support. The tests cover token and certificate listing, logging,
 * login with a given PIN or through the PinRequest event, signing and decryption checked with the
 * certificate's own public key, and the format of the cached certificate id strings. They also
 * check CopyPin's bounds and the factory's fallback over several drivers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Mo.Gov.LanviZo.Pkcs11;
using Xunit;
using ZalsaNia.ESignPdf.Utils;
using static Security.Tests.Support;

namespace Security.Tests
{
    /// <summary>Mo.Gov.LanviZo.Pkcs11 against the SoftHSM2 card, and the ZalsaNia code that stands on it.</summary>
    public class Pkcs11Tests
    {
        /// <summary>
        /// Eight bytes fit in a single RSA block, both for Sign and for Encrypt with PKCS#1
        /// padding.
        /// </summary>
        static readonly byte[] Data = { 1, 2, 3, 4, 5, 6, 7, 8 };

        /// <summary>
        /// CardDir is read and discarded so its getter runs before the module is loaded.
        /// </summary>
        static Pkcs11Wrapper Open(out Pkcs11TokenInfo card, bool answerPin = true)
        {
            _ = CardDir;
            Pkcs11Wrapper wrapper = new Pkcs11Wrapper();
            if (answerPin)
                wrapper.PinRequest += Answer;
            wrapper.Init("SoftHSM", SoftHsmModule);
            // First throws when no token is labelled "card".
            card = wrapper.GetTokens().First(t => t.Label.Trim() == "card");
            return wrapper;
        }

        /// <summary>
        /// The PIN is given only on the first request. Any retry is declined, so a wrong PIN is not
        /// sent again.
        /// </summary>
        static void Answer(Pkcs11Wrapper sender, Pkcs11TokenInfo token, int retry, ref bool handled, out string pin)
        {
            handled = retry == 0;
            pin = handled ? Pin : null;
        }

        static RSACryptoServiceProvider PublicKey(X509Certificate2 cert) => (RSACryptoServiceProvider)cert.PublicKey.Key;

        [Fact]
        public void ListsTokensAndCertificatesAndLogs()
        {
            List<string> log = new List<string>();
            int disposing;
            _ = CardDir;
            using (Pkcs11Wrapper wrapper = new Pkcs11Wrapper())
            {
                wrapper.LogEvent += (sender, flags, message) => log.Add(message);
                // Logs at DEBUG2 so the capture is not empty.
                wrapper.LogLevel = Pkcs11.PKCS11H_LOG_DEBUG2;
                wrapper.Init("SoftHSM", SoftHsmModule);
                Pkcs11TokenInfo card = wrapper.GetTokens().Single(t => t.Label.Trim() == "card");
                Assert.Equal("SoftHSM v2", card.Model.Trim());
                Assert.Equal(new[] { X509("card").SerialNumber }, wrapper.GetCertificates(card).Select(c => c.SerialNumber));

                // the free slot's token holds no certificate, and its list is its own
                Pkcs11TokenInfo empty = wrapper.GetTokens().Single(t => t.Label.Trim() == "");
                wrapper.LoadCertificates(empty.TokenId);
                Assert.Null(wrapper.GetCertificates(empty));
                // The count taken before disposal marks where the messages written during Dispose
                // begin. None of those may mention enumCertificateIds.
                disposing = log.Count;
            }
            Assert.NotEmpty(log);
            Assert.DoesNotContain(log.Skip(disposing), m => m.Contains("enumCertificateIds"));
        }

        [Fact]
        public void LogsInWithAPinOrThePinRequestAndOut()
        {
            using (Pkcs11Wrapper wrapper = Open(out Pkcs11TokenInfo card, answerPin: false))
            {
                // A wrong PIN throws. A right one is returned by Login.
                Assert.Throws<Pkcs11Exception>(() => wrapper.Login(card, false, "0000"));
                Assert.Equal(Pin, wrapper.Login(card, false, Pin));
                wrapper.Logout(card);

                List<int> retries = new List<int>();
                // The handler never sets the ref handled, so it stays false, and pin is null.
                // Login then fails with "No pin input" after a single request with retry 0.
                Pkcs11Wrapper.PinRequestCallbackHandler decline = (Pkcs11Wrapper s, Pkcs11TokenInfo t, int retry, ref bool handled, out string pin) => { retries.Add(retry); pin = null; };
                wrapper.PinRequest += decline;
                Assert.Equal("No pin input", Assert.Throws<Pkcs11Exception>(() => wrapper.Login(card, false, null)).Message);
                wrapper.PinRequest -= decline;
                wrapper.PinRequest += Answer;
                // With decline removed, only Answer runs, so retries still holds just the one 0.
                Assert.Equal(Pin, wrapper.Login(card, true, null));
                Assert.Equal(new[] { 0 }, retries);
                wrapper.Logout(card);
            }
        }

        [Fact]
        public void SignsAndDecryptsWithTheCardKey()
        {
            X509Certificate2 cert = X509("card");
            using (Pkcs11Wrapper wrapper = Open(out _))
            {
                wrapper.SignMethod = Pkcs11Wrapper.CKM_SHA1_RSA_PKCS;
                Assert.True(PublicKey(cert).VerifyData(Data, new SHA1CryptoServiceProvider(), wrapper.Sign(cert, Data)));
                Assert.Equal(Data, wrapper.Decry(cert, PublicKey(cert).Encrypt(Data, false)));
                // The good certificate has no key on the card, so decryption throws.
                Assert.Throws<Pkcs11Exception>(() => wrapper.Decry(X509("good"), Data));
            }
        }

        [Fact]
        public void SavedCertificateStringsAreUsedAgain()
        {
            X509Certificate2 cert = X509("card");
            using (Pkcs11Wrapper wrapper = Open(out Pkcs11TokenInfo card))
            {
                string saved = wrapper.GetCachedCertificateStrings();
                string id = wrapper.GetCertificateString(cert, card);
                // The cache already held the entry before GetCertificateString was called. Each
                // entry is serial, "=", id and ",,,,".
                Assert.Equal(cert.SerialNumber + "=" + id + ",,,,", saved);

                // A bad id comes first and the good one follows for the same serial, yet signing
                // by certificate still verifies.
                wrapper.LoadCachedCertificateStrings(cert.GetSerialNumberString() + "=not an id,,,," + saved);
                Assert.True(wrapper.IsSerialNumberCached(cert.GetSerialNumberString()));
                wrapper.SignMethod = Pkcs11Wrapper.CKM_SHA1_RSA_PKCS;
                Assert.True(PublicKey(cert).VerifyData(Data, new SHA1CryptoServiceProvider(), wrapper.Sign(cert, Data)));
                Assert.Equal(Data, wrapper.Decry(id, PublicKey(cert).Encrypt(Data, false)));

                // The text is split at ",,,," and each piece at its first "=". "A=x=y" gives key
                // A. "B" has no "=" and is not cached. "C=" caches C with an empty value. The card
                // serial is now gone, so loading replaces the earlier cache.
                wrapper.LoadCachedCertificateStrings("A=x=y,,,,B,,,,C=,,,,");
                Assert.True(wrapper.IsSerialNumberCached("A"));
                Assert.False(wrapper.IsSerialNumberCached("A=x"));
                Assert.False(wrapper.IsSerialNumberCached("B"));
                Assert.True(wrapper.IsSerialNumberCached("C"));
                Assert.False(wrapper.IsSerialNumberCached(cert.GetSerialNumberString()));
            }
        }

        [Fact]
        public void CopyPinStopsAtTheBufferSize()
        {
            IntPtr buffer = Marshal.AllocHGlobal(8);
            try
            {
                Marshal.Copy(Enumerable.Repeat((byte)0xFF, 8).ToArray(), 0, buffer, 8);
                // "1234" into 4 bytes fills them with no terminator, and the 0xFF bytes after
                // stay.
                Pkcs11.CopyPin("1234", buffer, 4);
                byte[] bytes = new byte[8];
                Marshal.Copy(buffer, bytes, 0, 8);
                Assert.Equal(new byte[] { 0x31, 0x32, 0x33, 0x34, 0xFF, 0xFF, 0xFF, 0xFF }, bytes);
                // "12" into 8 bytes writes a terminating 0 after "12". Bytes past that are left as
                // they were, so the old 0x34 remains.
                Pkcs11.CopyPin("12", buffer, 8);
                Marshal.Copy(buffer, bytes, 0, 8);
                Assert.Equal(new byte[] { 0x31, 0x32, 0, 0x34, 0xFF }, bytes.Take(5));
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        [Fact]
        public void PinRequestHandlerOffersThePinOnlyOnTheFirstTry()
        {
            SecureString secret = new SecureString();
            foreach (char c in Pin)
                secret.AppendChar(c);
            // Built from a SecureString, it follows the same first-try-only rule as Answer.
            PinRequestHandler handler = new PinRequestHandler(secret);
            bool handled = false;
            handler.PinRequestCallbackHandler(null, null, 0, ref handled, out string pin);
            Assert.True(handled);
            Assert.Equal(Pin, pin);
            handler.PinRequestCallbackHandler(null, null, 1, ref handled, out pin);
            Assert.False(handled);
            Assert.Null(pin);
        }

        [Fact]
        public void ServiceDecryptsKeySizeBlocksOfItsOwnCertificateOnly()
        {
            _ = CardDir;
            X509Certificate2 cert = X509("card");
            Pkcs11Service service = new Pkcs11Service("SoftHSM", SoftHsmModule, Pin);
            try
            {
                byte[] first = { 1, 2, 3 }, second = { 4, 5 };
                // Two RSA blocks of key size plus two stray bytes. Decrypt joins the two
                // plaintexts and drops the incomplete tail. Any certificate other than the card's,
                // twin included, gives null.
                byte[] blocks = PublicKey(cert).Encrypt(first, false).Concat(PublicKey(cert).Encrypt(second, false)).Concat(new byte[] { 9, 9 }).ToArray();
                Assert.Equal(first.Concat(second), service.Decrypt(cert, blocks));
                Assert.Null(service.Decrypt(X509("good"), blocks));
                Assert.Null(service.Decrypt(X509("twin"), blocks));
            }
            finally
            {
                // The service keeps its wrapper, so the test disposes it.
                service.Pkcs11Wrapper.Dispose();
            }
        }

        [Fact]
        public void FactoryTriesAddedDriversFirstAndKeepsTheirFailures()
        {
            string cwd = Environment.CurrentDirectory;
            // In a fresh working directory, with no added paths, the factory finds no service.
            Environment.CurrentDirectory = NewDir();
            try
            {
                Pkcs11Factory factory = new Pkcs11Factory();
                Assert.Null(factory.GetPkcs11Service(Pin));

                string notADriver = Path.Combine(Environment.CurrentDirectory, "not-a-driver.so");
                File.WriteAllText(notADriver, "no");
                // OpenSC's driver loads and, with no reader, lists no token
                string noToken = Directory.GetDirectories("/usr/lib").Select(d => Path.Combine(d, "opensc-pkcs11.so")).First(File.Exists);
                _ = CardDir;
                factory.AddDriverPath("SoftHSM", SoftHsmModule);
                factory.AddDriverPath("OpenSC", noToken);
                factory.AddDriverPath("Broken", notADriver);
                Pkcs11Service service = factory.GetPkcs11Service(Pin);
                // Only the unloadable file is recorded, keyed by its path. OpenSC loads but gives
                // no token, so no exception is kept for it, and SoftHSM, added first, supplies the
                // service.
                Assert.Equal(notADriver, factory.ExceptionList.Single().Key);
                Assert.Equal("SoftHSM", service.ProviderName);
                Assert.Contains(service.Certificates, c => c.SerialNumber == X509("card").SerialNumber);
                service.Pkcs11Wrapper.Dispose();
            }
            finally
            {
                Environment.CurrentDirectory = cwd;
                // Finalizers of the factory's leftover objects run here rather than during a later
                // test.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }
    }
}
