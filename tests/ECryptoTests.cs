/*
 * Runs eCrypto through the Support helpers with real command lines and checks both its printed
 * output and the files it writes. The tests cover round trips by PFX, by imported store key and by
 * card PIN. They also check default output names, folder mode, and the refusals for bad options,
 * bad certificates, existing outputs and tampered files. The shared 200000-byte blob makes sure
 * more than a tiny file survives encryption and decryption.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using static Security.Tests.Support;

namespace Security.Tests
{
    /// <summary>eCrypto.exe run under Mono as its users run it.</summary>
    public class ECryptoTests
    {
        /// <summary>
        /// Random with seed 7 gives the same bytes on every run, so a failure can be repeated.
        /// </summary>
        static readonly byte[] Large = MakeBytes(200000);

        static byte[] MakeBytes(int n)
        {
            byte[] b = new byte[n];
            new Random(7).NextBytes(b);
            return b;
        }

        [Fact]
        public void HelpListsTheOptions()
        {
            string output = ECrypto(NewDir(), "-h");
            Assert.Contains("eCrypto.exe [-E|-D]", output);
            Assert.Contains("-p password", output);
        }

        [Fact]
        public void EncryptsNextToTheInputAndDecryptsWithPfx()
        {
            string dir = NewDir();
            File.WriteAllText(Path.Combine(dir, "a.txt"), "hello");
            // Without -o, the output name comes from the input: a.txt becomes a_encrypted.txt.e7e
            // in the same folder. Decryption then drops .e7e and puts _decrypted before the
            // remaining extension, giving a_encrypted_decrypted.txt.
            ECrypto(dir, "-E -c \"" + Cert("good.cer") + "\" -i a.txt");
            Assert.True(File.Exists(Path.Combine(dir, "a_encrypted.txt.e7e")));

            ECrypto(dir, "-D -c \"" + Cert("good.pfx") + "\" -p " + PfxPassword + " -i a_encrypted.txt.e7e");
            Assert.Equal("hello", File.ReadAllText(Path.Combine(dir, "a_encrypted_decrypted.txt")));
        }

        [Fact]
        public void LargeFileRoundTripsWithFullPathsAndOutputOption()
        {
            string dir = NewDir(), src = Path.Combine(dir, "big.bin"), enc = Path.Combine(dir, "big.e7e"), dec = Path.Combine(dir, "big.out");
            File.WriteAllBytes(src, Large);
            // Each run starts in a fresh, unrelated folder, so the files are found only through
            // the quoted full paths.
            ECrypto(NewDir(), "-E -c \"" + Cert("good.cer") + "\" -i \"" + src + "\" -o \"" + enc + "\"");
            ECrypto(NewDir(), "-D -c \"" + Cert("good.pfx") + "\" -p " + PfxPassword + " -i \"" + enc + "\" -o \"" + dec + "\"");
            Assert.Equal(Large, File.ReadAllBytes(dec));
        }

        /// <summary>A folder of plain files encrypted into its output folder, hidden files left alone.</summary>
        static string EncryptedFolder(string dir)
        {
            string plain = Path.Combine(dir, "plain");
            Directory.CreateDirectory(plain);
            File.WriteAllText(Path.Combine(plain, "one.txt"), "one");
            File.WriteAllBytes(Path.Combine(plain, "two.bin"), Large);
            File.WriteAllText(Path.Combine(plain, ".hidden"), "hidden");
            // Folder mode writes into plain/output. Only two names are expected there, so .hidden
            // must be skipped.
            ECrypto(dir, "-E -c \"" + Cert("good.cer") + "\" -d plain");
            Assert.Equal(new[] { "one_encrypted.txt.e7e", "two_encrypted.bin.e7e" },
                Directory.GetFiles(Path.Combine(plain, "output")).Select(Path.GetFileName).OrderBy(f => f));
            // Moving the results out lets the decryption run's own output folder be enc/output,
            // which AssertFolderDecrypted reads.
            Directory.Move(Path.Combine(plain, "output"), Path.Combine(dir, "enc"));
            return Path.Combine(dir, "enc");
        }

        static void AssertFolderDecrypted(string enc)
        {
            Assert.Equal("one", File.ReadAllText(Path.Combine(enc, "output", "one_encrypted_decrypted.txt")));
            Assert.Equal(Large, File.ReadAllBytes(Path.Combine(enc, "output", "two_encrypted_decrypted.bin")));
        }

        [Fact]
        public void EncryptsAFolderAndDecryptsItWithPfx()
        {
            string dir = NewDir();
            string enc = EncryptedFolder(dir);
            ECrypto(dir, "-D -c \"" + Cert("good.pfx") + "\" -p " + PfxPassword + " -d enc");
            AssertFolderDecrypted(enc);
        }

        [Fact]
        public void DecryptsFileAndFolderWithTheStoreKey()
        {
            string dir = NewDir(), home = NewDir();
            // The good key goes into a store under home. ECrypto gets home as its third argument,
            // so decryption without -c must find the key there.
            ImportToStore(Path.Combine(home, ".config"), "good");
            string enc = EncryptedFolder(dir);
            ECrypto(dir, "-D -i enc/one_encrypted.txt.e7e -o one.txt", home);
            Assert.Equal("one", File.ReadAllText(Path.Combine(dir, "one.txt")));
            ECrypto(dir, "-D -d enc", home);
            AssertFolderDecrypted(enc);
        }

        [Fact]
        public void DecryptsFileAndFolderWithTheCardAndPin()
        {
            // CardDir is shared rather than fresh, so the enc folder may already exist. c.e7e has
            // no inner extension, so the folder run names its output c_decrypted.
            string dir = CardDir, enc = Path.Combine(dir, "enc");
            Directory.CreateDirectory(enc);
            File.WriteAllText(Path.Combine(dir, "c.txt"), "card");
            ECrypto(dir, "-E -c \"" + Cert("card.cer") + "\" -i c.txt -o enc/c.e7e");
            ECrypto(dir, "-D -i enc/c.e7e -p " + Pin + " -o c.out");
            Assert.Equal("card", File.ReadAllText(Path.Combine(dir, "c.out")));
            ECrypto(dir, "-D -d enc -p " + Pin);
            Assert.Equal("card", File.ReadAllText(Path.Combine(enc, "output", "c_decrypted")));
        }

        [Fact]
        public void RefusesWrongCommandsAndInputs()
        {
            string dir = NewDir();
            File.WriteAllText(Path.Combine(dir, "a.txt"), "a");
            // -c alone, with no -i or -d, is refused. In the next line the unknown -x is refused.
            Assert.Contains("Wrong parameters", ECrypto(dir, "-E -c x"));
            Assert.Contains("Wrong parameters", ECrypto(dir, "-E -c \"" + Cert("good.cer") + "\" -o a -x y"));
            Assert.Contains("The Input File: missing.txt does not exist", ECrypto(dir, "-E -c \"" + Cert("good.cer") + "\" -i missing.txt"));
            Assert.Contains("not a valid certificate", ECrypto(dir, "-E -c a.txt -i a.txt"));
            // A pfx and password are given, but a.txt lacks the e7e extension, so decryption is
            // refused.
            Assert.Contains("the program will not decrypt", ECrypto(dir, "-D -c \"" + Cert("good.pfx") + "\" -p " + PfxPassword + " -i a.txt"));
            Assert.Contains("You did not input the PFX certificate's password", ECrypto(dir, "-D -c \"" + Cert("good.pfx") + "\" -i a.txt"));
        }

        [Fact]
        public void RefusesCertificatesThatAreNotValid()
        {
            string dir = NewDir();
            File.WriteAllText(Path.Combine(dir, "a.txt"), "a");
            foreach (string cert in new[] { "expired.cer", "nopolicy.cer" })
            {
                Assert.Contains("Error: It is not a valid zalsaNia Certificate", ECrypto(dir, "-E -c \"" + Cert(cert) + "\" -i a.txt"));
                // The same file name is checked after each refusal, so neither certificate may
                // leave an output behind.
                Assert.False(File.Exists(Path.Combine(dir, "a_encrypted.txt.e7e")));
            }
        }

        [Fact]
        public void OverwritesAnExistingOutputOnlyWithF()
        {
            string dir = NewDir(), good = " -c \"" + Cert("good.cer") + "\"";
            File.WriteAllText(Path.Combine(dir, "a.txt"), "a");
            File.WriteAllText(Path.Combine(dir, "a_encrypted.txt.e7e"), "old");
            // Without -f, the run stops at the existing output and leaves its content as it was.
            // With -f, the file is rewritten.
            Assert.Contains("a_encrypted.txt exists", ECrypto(dir, "-E" + good + " -i a.txt"));
            Assert.Equal("old", File.ReadAllText(Path.Combine(dir, "a_encrypted.txt.e7e")));
            ECrypto(dir, "-E" + good + " -i a.txt -f");
            Assert.NotEqual("old", File.ReadAllText(Path.Combine(dir, "a_encrypted.txt.e7e")));
            // An input already ending in e7e is refused for encryption.
            Assert.Contains("the file's extension is e7e", ECrypto(dir, "-E" + good + " -i a_encrypted.txt.e7e -o b.txt"));
        }

        [Fact]
        public void NamesDecryptedOutputsWithoutTheE7eExtension()
        {
            string dir = NewDir(), good = " -c \"" + Cert("good.cer") + "\"", pfx = " -c \"" + Cert("good.pfx") + "\" -p " + PfxPassword;
            File.WriteAllText(Path.Combine(dir, "n"), "n");
            File.WriteAllText(Path.Combine(dir, "a.b.c"), "abc");
            ECrypto(dir, "-E" + good + " -i n -o n.e7e");
            ECrypto(dir, "-E" + good + " -i a.b.c -o a.b.c.d");
            // n.e7e loses only .e7e, so the output is n_decrypted. a.b.c.d holds encrypted data,
            // but its extension is not e7e, so it is refused.
            ECrypto(dir, "-D" + pfx + " -i n.e7e");
            Assert.Equal("n", File.ReadAllText(Path.Combine(dir, "n_decrypted")));
            Assert.Contains("not e7e", ECrypto(dir, "-D" + pfx + " -i a.b.c.d"));
        }

        [Fact]
        public void RefusesAPfxWhoseKeyDoesNotFitAndTamperedFiles()
        {
            string dir = NewDir(), pfx = " -p " + PfxPassword + " -c \"" + Cert("good.pfx") + "\"";
            File.WriteAllText(Path.Combine(dir, "a.txt"), "a");
            ECrypto(dir, "-E -c \"" + Cert("good.cer") + "\" -i a.txt -o a.e7e");
            // card.pfx holds a key that does not match the certificate the file was encrypted for.
            // Decryption is refused and writes no output.
            Assert.Contains("Error: The certificate is not valid", ECrypto(dir, "-D -p " + PfxPassword + " -c \"" + Cert("card.pfx") + "\" -i a.e7e"));
            Assert.False(File.Exists(Path.Combine(dir, "a_decrypted")));

            // The encrypted file is read as lines. One copy gets a first line that is not base64,
            // and another keeps the first line but changes the second. Both must be rejected as
            // invalid.
            string[] lines = File.ReadAllLines(Path.Combine(dir, "a.e7e"));
            File.WriteAllLines(Path.Combine(dir, "header.e7e"), new[] { "not base64!" }.Concat(lines.Skip(1)));
            Assert.Contains("The input file is not a valid encrypted File", ECrypto(dir, "-D" + pfx + " -i header.e7e"));
            File.WriteAllLines(Path.Combine(dir, "label.e7e"), new[] { lines[0], "--------------------Data--" }.Concat(lines.Skip(2)));
            Assert.Contains("The input file is not a valid encrypted File", ECrypto(dir, "-D" + pfx + " -i label.e7e"));
            Assert.False(File.Exists(Path.Combine(dir, "label_decrypted")));
        }
    }
}
