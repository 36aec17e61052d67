/*
 * Drives the encryptor and certificate helpers behind the eCryptoUI window, against the fixtures
 * of Support. Each test encrypts a small text file for a chosen certificate, asks which decrypt
 * method the file needs, and decrypts with the store, the SoftHSM2 card or a PFX file, checking
 * that the text comes back. Tests that use the store first read StoreHome so XDG_CONFIG_HOME is
 * set before the code opens it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using eCryptoUI;
using Xunit;
using ZalsaNia.Encrypt;
using ZalsaNia.ESignPdf.Utils;
using static Security.Tests.Support;

namespace Security.Tests
{
    /// <summary>eCryptoUI's jobs through the code behind its window, as the window calls it.</summary>
    public class UiTests
    {
        // one for all the tests, as the window holds one: a dropped one's finalizer closes the store they share
        static readonly eEncryptor encryptor = new eEncryptor();

        static string Plain(string dir, string text)
        {
            string src = Path.Combine(dir, "plain.txt");
            File.WriteAllText(src, text);
            return src;
        }

        /// <summary>
        /// Reads X509Cert's private static certs list through reflection; getP7BP7CCert fills it.
        /// </summary>
        static List<X509Certificate2> Listed() =>
            (List<X509Certificate2>)typeof(X509Cert).GetField("certs", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        [Fact]
        public void EncryptsForAStoreCertificateAndDecryptsWithTheStoreKey()
        {
            // Reading StoreHome builds the store and sets XDG_CONFIG_HOME before getValidCerts
            // looks at it.
            _ = StoreHome;
            List<X509Certificate2> valid = X509Cert.getValidCerts();
            // The store holds good and expired, so only good's serial is left after the expired
            // one is dropped.
            Assert.Equal(new[] { X509("good").SerialNumber }, valid.Select(c => c.SerialNumber));

            string dir = NewDir(), enc = Path.Combine(dir, "plain.e7e"), dec = Path.Combine(dir, "plain.out");
            encryptor.Encrypt(Plain(dir, "store"), enc, valid[0]);
            // A file encrypted for a store certificate gives method 1, which decrypts with the
            // store key and needs no file or password.
            Assert.Equal(1, encryptor.selectDecryptedMethod(enc));
            Assert.True(encryptor.Decrypt(1, dec, null, ""));
            Assert.Equal("store", File.ReadAllText(dec));

            // the smart-card filter that selectDecryptedMethod applies leaves the certificate's key usable
            X509Certificate2 pfx = new X509Certificate2(Cert("good.pfx"), PfxPassword);
            Assert.False(CertUtils.NotMicrosoftCspCertFilter(pfx));
            // A round trip of one byte through the PFX's public and private keys shows the key
            // still works after the filter.
            byte[] key = ((RSACryptoServiceProvider)pfx.PublicKey.Key).Encrypt(new byte[] { 7 }, false);
            Assert.Equal(new byte[] { 7 }, ((RSACryptoServiceProvider)pfx.PrivateKey).Decrypt(key, false));
        }

        [Fact]
        public void ChecksACertificateFileOrKeepsTheValidOnesOfAList()
        {
            Assert.True(encryptor.chkValidCert(X509("good")));
            Assert.False(encryptor.chkValidCert(X509("expired")));
            Assert.False(encryptor.chkValidCert(X509("nopolicy")));
            Assert.False(X509Cert.chkValidCert(X509("expired")));
            Assert.True(X509Cert.chkValidCert(X509("rootissued")));

            // Of the four certificates in list.p7b, expired fails the check and rootissued is left
            // out for its issuer, leaving good then card.
            X509Cert.getP7BP7CCert(Cert("list.p7b"));
            Assert.Equal(new[] { "CN=good", "CN=card" }, Listed().Select(c => c.Subject));

            string dir = NewDir(), enc = Path.Combine(dir, "plain.e7e");
            // This overload takes a certificate file path instead of a loaded certificate.
            encryptor.Encrypt(Plain(dir, "file"), enc, Cert("good.cer"));
            Assert.True(File.Exists(enc));
            encryptor.Encrypt(Plain(dir, "list"), Path.Combine(dir, "list.e7e"), Listed()[1]);
            Assert.True(File.Exists(Path.Combine(dir, "list.e7e")));
        }

        [Fact]
        public void DecryptsWithTheCardOrAPfxFile()
        {
            _ = StoreHome;
            string dir = NewDir(), card = Path.Combine(dir, "card.e7e"), pfx = Path.Combine(dir, "pfx.e7e"), dec = Path.Combine(dir, "out");
            encryptor.Encrypt(Plain(dir, "on card"), card, X509("card"));
            encryptor.Encrypt(Plain(dir, "in pfx"), pfx, X509("rootissued"));
            string cwd = Environment.CurrentDirectory;
            // The card's Pkcs11 library and eCrypto.exe copies sit in CardDir, so the current
            // folder is switched there for the decrypts.
            Environment.CurrentDirectory = CardDir;
            try
            {
                // Method 2 decrypts with the card and takes the PIN as its password.
                Assert.Equal(2, encryptor.selectDecryptedMethod(card));
                Assert.True(encryptor.Decrypt(2, dec, null, Pin));
                Assert.Equal("on card", File.ReadAllText(dec));

                Assert.Equal(3, encryptor.selectDecryptedMethod(pfx));
                // card.pfx holds another key than rootissued, so method 3 with it returns false
                // instead of decrypting.
                Assert.False(encryptor.Decrypt(3, dec, Cert("card.pfx"), PfxPassword));
                Assert.True(encryptor.Decrypt(3, dec, Cert("rootissued.pfx"), PfxPassword));
                Assert.Equal("in pfx", File.ReadAllText(dec));
            }
            finally
            {
                // Restored in finally because the current folder belongs to the whole process and
                // later tests would otherwise run in CardDir.
                Environment.CurrentDirectory = cwd;
            }
        }
    }
}
