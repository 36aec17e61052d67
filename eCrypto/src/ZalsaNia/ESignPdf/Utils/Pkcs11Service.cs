/*
 * Wraps one loaded PKCS#11 driver: the constructor initialises it, attaches a PIN callback built
 * from the given PIN, and caches every certificate found on every token it reports. Sign and
 * Decrypt work only for a certificate matching one in that cache by serial number and RSA modulus,
 * and otherwise return null. The instance disposes the wrapper when construction fails; after
 * success, releasing it is left to whoever holds the service, which the factory does in its
 * Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using Mo.Gov.LanviZo.Pkcs11;

namespace ZalsaNia.ESignPdf.Utils
{
    public class Pkcs11Service
    {
        /// <summary>
        /// Under PKCS#11 this mechanism hashes the input with SHA-1 and then signs with RSA PKCS#1
        /// v1.5, so Sign is given the data itself rather than a digest.
        /// </summary>
        private const uint SignMechanism = Pkcs11Wrapper.CKM_SHA1_RSA_PKCS;

        private string providerName;
        // The full path of the driver
        private string driverPath;
        private string pin;

        private List<X509Certificate2> certificates;
        private Pkcs11Wrapper wrapper;


        internal string ProviderName { get { return this.providerName; } }
        internal string DriverPath { get { return this.driverPath; } }
        internal List<X509Certificate2> Certificates { get { return this.certificates; } }
        internal Pkcs11Wrapper Pkcs11Wrapper { get { return this.wrapper; } }


        /// <summary>
        /// A null PIN becomes an empty secure string for the handler.
        /// </summary>
        internal Pkcs11Service(String providerName, String driverPath) : this(providerName, driverPath, null)
        {

        }

        internal Pkcs11Service(String providerName, string driverPath, string pin)
        {
            this.providerName = providerName;
            this.driverPath = driverPath;
            this.wrapper = new Pkcs11Wrapper();
            // Init runs before SetPin so the PIN handler is attached to a wrapper that already has
            // its driver loaded. A wrapper that fails here is released, as no caller gets it.
            try
            {
                this.wrapper.Init(this.ProviderName, this.DriverPath);
                SetPin(pin);
            }
            catch
            {
                this.wrapper.Dispose();
                throw;
            }
        }

        private void SetPin(string pin)
        {
            this.pin = pin;
            this.wrapper.PinRequest += new PinRequestHandler(ToSecureString(pin)).PinRequestCallbackHandler;
            // Certificates are read once here; later token changes are not seen by Sign, Decrypt
            // or ContainsCertificate.
            this.certificates = this.LoadAllCertificates();

        }

        internal List<X509Certificate2> LoadAllCertificates()
        {
            List<X509Certificate2> certificates = new List<X509Certificate2>();

            try
            {
                Pkcs11TokenInfo[] tokenInfoArray = wrapper.GetTokens(true);

                // No token list means the wrapper is released here and the empty result stands for
                // no card.
                if (tokenInfoArray == null)
                {
                    Console.WriteLine(this.ProviderName + " smart card not found");
                    wrapper.Dispose();
                    // With no tokens at all the list is empty, so the factory goes on to the next
                    // driver.
                    return certificates;
                }

                foreach (Pkcs11TokenInfo tokenInfo in tokenInfoArray)
                {
                    // A token with no certificates contributes an empty array instead of a null
                    // that AddRange would reject.
                    certificates.AddRange(wrapper.GetCertificates(tokenInfo) ?? new X509Certificate2[0]);
                }
            }
            catch (Pkcs11Exception)
            {
                wrapper.Dispose();
                throw;
            }

            return certificates;
        }


        internal bool ContainsCertificate(X509Certificate2 cert)
        {
            if (cert == null || this.certificates == null || this.certificates.Count == 0)
                return false;
            
            foreach (var certInToken in this.certificates)
            {
                if (CertEquals(cert, certInToken))
                {
                    return true;
                }
            }

            return false;
        }


        internal byte[] Decrypt(X509Certificate2 cert, byte[] data)
        {
            byte[] ret = null;
            if( this.ContainsCertificate(cert) )
            {
                List<byte> finalData = new List<byte>();
                // Data is split into key-sized blocks decrypted one by one: a 2048-bit key gives
                // 256-byte blocks, so 512 bytes become two calls whose outputs are joined; with
                // 600 bytes the last 88 are not decrypted.
                int splitedSize = (cert.PublicKey.Key.KeySize / 8);
                int count = (data.Length / splitedSize);
                for (int i = 0; i < count; i++)
                {
                    byte[] temp = new byte[ splitedSize ];

                    System.Buffer.BlockCopy(data, splitedSize * i, temp, 0, splitedSize);
                    byte[] ret2 = this.wrapper.Decry(cert, temp);
                    finalData.AddRange(ret2);

                }
                return finalData.ToArray();
                
             }

            return ret;
        }

        internal byte[] Sign(X509Certificate2 cert, byte[] data)
        {
            byte[] ret = null;
            if (this.ContainsCertificate(cert))
            {
                this.wrapper.SignMethod = SignMechanism;
                ret = this.wrapper.Sign(cert, data);
            }
            return ret;
        }

        private SecureString ToSecureString(string secret)
        {

            SecureString ss = new SecureString();

            if (secret != null)
            {
                for (int i = 0; i < secret.Length; i++)
                {
                    ss.AppendChar(secret[i]);
                }
            }
            return ss;
        }

        private static bool CertEquals(X509Certificate2 cert1, X509Certificate2 cert2)
        {
            if( cert1 != null && cert2 != null )
            {
                // Serial numbers are compared as exact strings, so a difference in letter case or
                // leading zeros counts as a mismatch.
                if (cert1.SerialNumber == null || !cert1.SerialNumber.Equals(cert2.SerialNumber))
                {
                    return false;
                }

                byte[] cert1Modulus = GetModulus(cert1);
                byte[] cert2Modulus = GetModulus(cert2);

                if (cert1Modulus == null || cert2Modulus == null)
                {
                    return false;
                }

                // Equal serials alone are not enough; the public modulus must match byte for byte
                // too.
                return cert1Modulus.SequenceEqual(cert2Modulus);
            }

            // Reached when either is null: true only if both are.
            return cert1 == cert2;
        }

        private static byte[] GetModulus(X509Certificate2 cert1)
        {
            byte[] cert1Modulus = null;

            if (cert1 != null)
            {
                // The public key is cast to RSACryptoServiceProvider, so a certificate with a
                // non-RSA key throws here; only public parameters are exported.
                System.Security.Cryptography.RSACryptoServiceProvider publicKeyCryptoProvider1 = (System.Security.Cryptography.RSACryptoServiceProvider)cert1.PublicKey.Key;

                cert1Modulus = publicKeyCryptoProvider1.ExportParameters(false).Modulus;

            }

            return cert1Modulus;
        }
    }
}
