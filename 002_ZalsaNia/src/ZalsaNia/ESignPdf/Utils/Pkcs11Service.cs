using System;
using System.Collections.Generic;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Linq;
using Mo.Gov.LanviZo.Pkcs11;

namespace ZalsaNia.ESignPdf.Utils
{
    /// <summary>
    /// Connects to one PKCS#11 driver and loads the token certificates as soon as it is built.
    /// </summary>
    public class Pkcs11Service
    {
        private string providerName;
        private string driverPath;
        private string pin;
        private List<X509Certificate2> certificates;
        private PinRequestHandler pinRequestHandler;
        private Pkcs11Wrapper wrapper;
        internal string ProviderName { get { return providerName; } }
        internal string DriverPath { get { return driverPath; } }
        internal List<X509Certificate2> Certificates { get { return certificates; } }
        internal Pkcs11Wrapper Pkcs11Wrapper { get { return wrapper; } }

        internal Pkcs11Service(string providerName, string driverPath) : this(providerName, driverPath, null) { }

        internal Pkcs11Service(string providerName, string driverPath, string pin)
        {           
            this.providerName = providerName;
            this.driverPath = driverPath;
            wrapper = new Pkcs11Wrapper();

            // The wrapper must be initialised before SetPin, because SetPin loads certificates
            // right away.
            wrapper.Init(ProviderName, DriverPath);
            SetPin(pin); 
        }
        
        private void SetPin(string pin)
        {
            this.pin = pin;
            // ToSecureString reads pin.Length, so a null PIN throws NullReferenceException here.
            wrapper.PinRequest += new Pkcs11Wrapper.PinRequestCallbackHandler(new PinRequestHandler(ToSecureString(pin)).PinRequestCallbackHandler);

            // Certificates are loaded only once, when the object is built. Tokens inserted later
            // are not seen.
            certificates = LoadAllCertificates();
        }
        
        internal List<X509Certificate2> LoadAllCertificates()
        {
            List<X509Certificate2> certificates = new List<X509Certificate2>();
            try
            {
                Pkcs11TokenInfo[] tokens = wrapper.GetTokens(true);
                if (tokens == null)
                {
                    Console.WriteLine(ProviderName + " smart card not found");
                    wrapper.Dispose();
                    // A null token list ends the whole process instead of throwing.
                    System.Environment.Exit(-1);
                }
                foreach (Pkcs11TokenInfo token in tokens)
                {
                    certificates.AddRange(wrapper.GetCertificates(token));
                }
            }
            catch (Pkcs11Exception)
            {
                // The wrapper is disposed before the exception is rethrown, so this instance
                // cannot be used afterwards.
                wrapper.Dispose();
                throw;
            }
            return certificates;
        }

        internal bool ContainsCertificate(X509Certificate2 cert)
        {
            if (cert == null || certificates == null || certificates.Count == 0)
                return false;

            foreach (X509Certificate2 c in certificates)
            {
                if (CertEquals(cert, c))
                    return true;
            }
            return false;
        }
        
        /// <summary>
        /// Returns null if the certificate is not on the token. Otherwise the data is split into
        /// blocks the size of the RSA modulus and each block is decrypted on its own.
        /// </summary>
        internal byte[] Decrypt(X509Certificate2 cert, byte[] data)
        {
            byte[] encryptedData = null;
            if (ContainsCertificate(cert))
            {
                List<byte> er = new List<byte>();

                int RSA_KEY_SIZE = cert.PublicKey.Key.KeySize / 8;
                // Trailing bytes are dropped. For example, a 2048-bit key gives 256-byte blocks,
                // so 600 bytes give 2 blocks and the last 88 bytes are ignored.
                int nbOfCrgBlockSize = data.Length / RSA_KEY_SIZE;
                
                for (int i = 0; i < nbOfCrgBlockSize; i++)
                {
                    byte[] dataToDecrypt = new byte[RSA_KEY_SIZE];
                    Buffer.BlockCopy(data, RSA_KEY_SIZE * i, dataToDecrypt, 0, RSA_KEY_SIZE);

                    byte[] result = wrapper.Decry(cert, dataToDecrypt);
                    er.AddRange(result);
                }

                return er.ToArray();
            }

            return encryptedData;
        }
        
        internal byte[] Sign(X509Certificate2 cert, byte[] data)
        {

            byte[] result = null;
            if (ContainsCertificate(cert))
            {
                wrapper.SignMethod = 6u; // CKM_SHA1_RSA_PKCS
                result = wrapper.Sign(cert, data);
            }
            return result;
        }

        private SecureString ToSecureString(string secret)
        {
            SecureString result = new SecureString();
            for (int i = 0; i < secret.Length; i++)
            {
                result.AppendChar(secret[i]);
            }
            return result;
        }

        /// <summary>
        /// Two certificates match only when both the serial number and the RSA modulus are equal;
        /// the serial alone is not enough.
        /// </summary>
        private static bool CertEquals(X509Certificate2 cert1, X509Certificate2 cert2)
        {
            if (cert1 != null && cert2 != null)
            {
                if (cert1.SerialNumber == null || !cert1.SerialNumber.Equals(cert2.SerialNumber))
                    return false;

                byte[] modulus1 = GetModulus(cert1);
                byte[] modulus2 = GetModulus(cert2);

                if (modulus1 == null || modulus2 == null)
                    return false;

                return modulus1.SequenceEqual(modulus2);
            }
            else
                return (cert1 == cert2);
        }

        private static byte[] GetModulus(X509Certificate2 cert1)
        {
            byte[] result = null;
            if (cert1 != null)
            {
                // This cast throws for keys that are not RSA.
                RSACryptoServiceProvider rsa = (RSACryptoServiceProvider)cert1.PublicKey.Key;
                result = rsa.ExportParameters(false).Modulus;
            }
            return result;
        }
    }
}
