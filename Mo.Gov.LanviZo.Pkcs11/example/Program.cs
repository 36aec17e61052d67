using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Mo.Gov.LanviZo.Pkcs11;

namespace Pkcs11Example
{
    /// <summary>
    /// Goes once through the wrapper's jobs on a card: list, log in and out, sign, decrypt, and
    /// the cached certificate id strings. Usage: Pkcs11Example.exe MODULE PIN
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            string module = args[0], pin = args[1];
            byte[] data = Encoding.ASCII.GetBytes("example data");
            using (Pkcs11Wrapper wrapper = new Pkcs11Wrapper())
            {
                wrapper.PinRequest += delegate (Pkcs11Wrapper sender, Pkcs11TokenInfo token, int retry, ref bool handled, out string answer)
                {
                    handled = retry == 0;
                    answer = handled ? pin : null;
                };
                wrapper.Init("example", module);

                // tokens and their certificates
                Pkcs11TokenInfo card = null;
                X509Certificate2 cert = null;
                foreach (Pkcs11TokenInfo token in wrapper.GetTokens())
                {
                    Console.WriteLine("token: " + token.Label.Trim() + " (" + token.Model.Trim() + ", serial " + token.SerialNumber.Trim() + ")");
                    X509Certificate2[] certs = wrapper.GetCertificates(token);
                    foreach (X509Certificate2 c in certs ?? new X509Certificate2[0])
                        Console.WriteLine("  certificate: " + c.Subject + ", serial " + c.SerialNumber);
                    // a token's list, once loaded, is shown again for the tokens after it, so the card is the first token with a label
                    if (card == null && token.Label.Trim() != "" && certs != null && certs.Length > 0)
                    {
                        card = token;
                        cert = certs[0];
                    }
                }

                // log in and out
                Console.WriteLine("login with PIN: " + (wrapper.Login(card, false, pin) == pin));
                wrapper.Logout(card);

                // sign, verified with the certificate
                wrapper.SignMethod = Pkcs11Wrapper.CKM_SHA1_RSA_PKCS;
                byte[] signature = wrapper.Sign(cert, data);
                RSACryptoServiceProvider publicKey = (RSACryptoServiceProvider)cert.PublicKey.Key;
                Console.WriteLine("signature verifies: " + publicKey.VerifyData(data, new SHA1CryptoServiceProvider(), signature));

                // decrypt what the certificate's public key encrypted
                wrapper.DecryMethod = Pkcs11Wrapper.CKM_RSA_PKCS;
                byte[] encrypted = publicKey.Encrypt(data, false);
                Console.WriteLine("decrypted: " + Encoding.ASCII.GetString(wrapper.Decry(cert, encrypted)));

                // the certificate id strings, saved and used again
                string cached = wrapper.GetCachedCertificateStrings();
                Console.WriteLine("cached strings: " + cached);
                wrapper.LoadCachedCertificateStrings(cached);
                Console.WriteLine("serial cached: " + wrapper.IsSerialNumberCached(cert.GetSerialNumberString()));
                string id = wrapper.GetCertificateString(cert, card);
                Console.WriteLine("certificate string: " + id);
                Console.WriteLine("signature by string verifies: " + publicKey.VerifyData(data, new SHA1CryptoServiceProvider(), wrapper.Sign(id, data)));
                Console.WriteLine("decrypted by string: " + Encoding.ASCII.GetString(wrapper.Decry(id, encrypted)));
            }
        }
    }
}
