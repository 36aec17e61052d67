/*
 * Builds, once per test process, the fixtures the security tests need, and runs the outside tools
 * that make them. Three lazies build on first use a folder of openssl certificates, a SoftHSM2
 * card holding card.pfx, and a Mono certificate store. The card and store builders set
 * SOFTHSM2_CONF and XDG_CONFIG_HOME for the whole process, and both read certificate paths first,
 * so the certificate folder is always built before them. Every folder lies under one temporary
 * root named by a fresh GUID. Run starts a process and returns its output; Sh, ECrypto and the
 * store import are all built on it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    /// <summary>
    /// Certificates made with openssl, the SoftHSM2 card of stubs/, Mono's store, and runs of eCrypto.exe.
    /// </summary>
    static class Support
    {
        public const string PfxPassword = "secret", Pin = "1234";
        public const string SoftHsmModule = "/usr/lib/softhsm/libsofthsm2.so";
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// A fresh GUID per process keeps two runs, or leftovers of an earlier one, from sharing
        /// files.
        /// </summary>
        static readonly string root = Path.Combine(Path.GetTempPath(), "security-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Each lazy runs its builder at most once, on first read of Value, so tests pay only for
        /// the fixtures they touch.
        /// </summary>
        static readonly Lazy<string> certs = new Lazy<string>(MakeCerts);
        static readonly Lazy<string> card = new Lazy<string>(MakeCard);
        static readonly Lazy<string> store = new Lazy<string>(MakeStore);

        /// <summary>good, card and twin (the card's serial, another key) pass chkValidCert; expired and nopolicy fail;
        /// rootissued passes but is issued by the root that getP7BP7CCert leaves out; list.p7b holds good, expired, rootissued, card.</summary>
        public static string Cert(string name) => Path.Combine(certs.Value, name);

        public static X509Certificate2 X509(string name) => new X509Certificate2(Cert(name + ".cer"));

        /// <summary>The folder where eCrypto finds the SoftHSM2 card holding card.pfx; SOFTHSM2_CONF is set for this process.</summary>
        public static string CardDir => card.Value;

        /// <summary>This process's Mono store (XDG_CONFIG_HOME), holding good.pfx's key and the expired certificate.</summary>
        public static string StoreHome => store.Value;

        public static string NewDir()
        {
            // A new GUID per call gives each test a folder no other test writes to.
            string dir = Path.Combine(root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string Run(string file, string args, string cwd, params string[] env)
        {
            ProcessStartInfo psi = new ProcessStartInfo(file, args)
            {
                WorkingDirectory = cwd, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            // env holds name and value pairs, so an odd count throws when reading env[i + 1].
            for (int i = 0; i < env.Length; i += 2)
                psi.EnvironmentVariables[env[i]] = env[i + 1];
            using (Process p = Process.Start(psi))
            {
                // Stderr is read asynchronously while stdout is read to its end, so a child
                // filling the stderr pipe cannot block while this side waits on stdout.
                var err = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                // A run longer than two minutes fails the test instead of hanging it.
                Assert.True(p.WaitForExit(120000), file + " " + args + " did not end");
                // The parameterless wait also waits for the redirected streams to reach end of
                // file after the process exits.
                p.WaitForExit();
                // The result is stdout followed by all of stderr, not the two interleaved as
                // written.
                return output + err.Result;
            }
        }

        /// <summary>
        /// The script goes inside single quotes, each inner quote becoming '\'' so bash sees it as
        /// a literal quote; -e stops the script at its first failing command.
        /// </summary>
        static void Sh(string script, string cwd) => Run("bash", "-ec '" + script.Replace("'", "'\\''") + "'", cwd);

        /// <summary>Runs "mono eCrypto.exe -zalsania args" in cwd, with a HOME of its own unless one is given.</summary>
        public static string ECrypto(string cwd, string args, string home = null)
        {
            // Runs started in the card folder get it as the library path, where MakeCard copied
            // the Pkcs11 library; other runs use the test binaries folder.
            string lib = cwd == CardDir ? cwd : Bin;
            return Run("mono", "\"" + Path.Combine(Bin, "eCrypto.exe") + "\" -zalsania " + args, cwd,
                "HOME", home ?? NewDir(), "LD_LIBRARY_PATH", lib);
        }

        /// <summary>Fills Mono's store under configHome (a HOME's .config) with a PFX's certificate and key.</summary>
        public static void ImportToStore(string configHome, string name)
        {
            // Reading Cert here builds the certificate folder, and with it root, before certmgr is
            // started with root as its working folder.
            string pfx = Cert(name + ".pfx"), cer = Cert(name + ".cer");
            // XDG_CONFIG_HOME points certmgr at configHome's store, not at this process's own.
            Run("certmgr", "-add -c My \"" + cer + "\"", root, "XDG_CONFIG_HOME", configHome);
            Run("certmgr", "-importKey -c -p " + PfxPassword + " My \"" + pfx + "\"", root, "XDG_CONFIG_HOME", configHome);
        }

        static string MakeCerts()
        {
            string dir = Path.Combine(root, "certs");
            Directory.CreateDirectory(dir);
            // x.cnf gives the extension sections each certificate is issued with, and the ca
            // settings that openssl ca needs for the expired certificate.
            File.WriteAllText(Path.Combine(dir, "x.cnf"),
                "[req]\ndistinguished_name=dn\n[dn]\n" +
                "[ca]\ndefault_ca=d\n[d]\ndatabase=index.txt\nnew_certs_dir=.\nserial=serial\ndefault_md=sha256\npolicy=p\n[p]\ncommonName=supplied\n" +
                "[good]\nkeyUsage=critical,keyEncipherment,digitalSignature\ncertificatePolicies=1.3.6.1.4.1.15108.1.2\n" +
                "[nopolicy]\nkeyUsage=critical,keyEncipherment\n" +
                "[root]\nbasicConstraints=critical,CA:true\nkeyUsage=keyCertSign\n");
            // cert keeps an existing key file, so good keeps the key storekey made, and twin gets
            // its own key despite sharing card's serial. storekey makes new keys until all six
            // private fields of the DER key have lengths of 128 or 129, or 256 or 257, bytes.
            Sh(@"
pfx() { openssl pkcs12 -export -inkey $1.key -in $1.pem -out $1.pfx -passout pass:" + PfxPassword + @" -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1; }
cert() { [ -f $1.key ] || openssl genrsa -out $1.key 2048 2>/dev/null; openssl req -x509 -new -key $1.key -out $1.pem -set_serial $2 -days 365 -subj /CN=$1 -config x.cnf -extensions $3 2>/dev/null; openssl x509 -in $1.pem -outform DER -out $1.cer; pfx $1; }
# Mono's store drops a key one of whose private parts (D, P, Q, DP, DQ, InverseQ) is shorter than its full length
storekey() { until [ ""$(openssl rsa -in $1.key -traditional -outform DER 2>/dev/null | openssl asn1parse -inform DER | sed -n 5,10p | grep -cE ""l= *(12[89]|25[67]) "")"" = 6 ]; do openssl genrsa -out $1.key 2048 2>/dev/null; done; }
storekey good; cert good 0x1001 good; cert card 0x1002 good; cert twin 0x1002 good; cert nopolicy 0x1003 nopolicy
openssl req -x509 -new -newkey rsa:2048 -nodes -keyout root.key -out root.pem -set_serial 0x1004 -days 365 -subj ""/CN=zalsaNia Root Certification Authority (G03)"" -config x.cnf -extensions root 2>/dev/null
openssl req -new -newkey rsa:2048 -nodes -keyout rootissued.key -out rootissued.csr -subj /CN=rootissued -config x.cnf 2>/dev/null
openssl x509 -req -in rootissued.csr -CA root.pem -CAkey root.key -set_serial 0x1005 -days 365 -extfile x.cnf -extensions good -out rootissued.pem 2>/dev/null
openssl x509 -in rootissued.pem -outform DER -out rootissued.cer; pfx rootissued
touch index.txt; echo 1006 > serial
openssl req -new -newkey rsa:2048 -nodes -keyout expired.key -out expired.csr -subj /CN=expired -config x.cnf 2>/dev/null
openssl ca -batch -selfsign -keyfile expired.key -in expired.csr -startdate 20200101000000Z -enddate 20200201000000Z -config x.cnf -extensions good -out expired.pem -notext 2>/dev/null
openssl x509 -in expired.pem -outform DER -out expired.cer
openssl crl2pkcs7 -nocrl -certfile good.pem -certfile expired.pem -certfile rootissued.pem -certfile card.pem -outform DER -out list.p7b", dir);
            return dir;
        }

        static string MakeCard()
        {
            string dir = Path.Combine(root, "card");
            Directory.CreateDirectory(dir);
            // softhsm-card.sh is run from the binaries folder with the card folder, the PFX, its
            // password, the PIN and the label card.
            string output = Run("bash", "softhsm-card.sh \"" + dir + "\" \"" + Cert("card.pfx") + "\" " + PfxPassword + " " + Pin + " card", Bin);
            Environment.SetEnvironmentVariable("SOFTHSM2_CONF", Path.Combine(dir, "softhsm", "softhsm2.conf"));
            // The script's output becomes the failure message, so a card that was not made shows
            // why.
            Assert.True(File.Exists(Environment.GetEnvironmentVariable("SOFTHSM2_CONF")), output);
            // eCrypto.exe and the Pkcs11 library are copied next to the card, overwriting older
            // copies, so runs in CardDir load them from there.
            foreach (string file in new[] { "eCrypto.exe", "Mo.Gov.LanviZo.Pkcs11.dll", "Mo.Gov.LanviZo.Pkcs11.dll.config" })
                File.Copy(Path.Combine(Bin, file), Path.Combine(dir, file), true);
            return dir;
        }

        static string MakeStore()
        {
            string config = Path.Combine(root, "store");
            ImportToStore(config, "good");
            // Only the expired certificate is added, without a key, so the store holds one
            // certificate that validation should reject.
            Run("certmgr", "-add -c My \"" + Cert("expired.cer") + "\"", root, "XDG_CONFIG_HOME", config);
            // The MY link makes a store opened under that name resolve to the My folder that
            // certmgr filled.
            Sh("ln -s My MY", Path.Combine(config, ".mono", "certs"));
            // Set only after the store is filled, so later code in this process opens this store.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            return config;
        }
    }
}
