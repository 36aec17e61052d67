using System;
using System.Xml.Serialization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ZalsaNia.ESignPdf.Utils;

namespace ZalsaNia.Encrypt
{
    public class eEncryptor
    {
        private eEncryptorAPI eAPI;
        public eEncryptor() {
            eAPI = new eEncryptorAPI();
        }

        internal void Encrypt(string src, string dest, string cert)
        {
            eAPI.EncryptFile(src, dest, cert);
        }

        internal void Encrypt(string src, string dest, X509Certificate2 cert)
        {
            eAPI.EncryptFile(src, dest, cert);
        }

        internal bool chkValidCert(X509Certificate2 x509)
        {
            return eAPI.chkValidCert(x509);
        }

        internal int selectDecryptedMethod(String src)
        {
            return eAPI.selectDecryptedMethod(src);
        }

        internal bool Decrypt(int type, String dest, String pfx, String PIN)
        {
            return eAPI.Decrypt(type, dest, pfx, PIN);
        }

    }

    /// <summary>
    /// Holds the header fields of an encrypted file. keySize and BlockSize are -1 until they are
    /// set.
    /// </summary>
    [Serializable]
    public class EncryptorObject
    {
        internal string certSN;
        internal string keyEncrypted;
        internal string aesManagedIV;
        internal string version;
        internal int keySize=-1;
        internal int BlockSize=-1;
        internal EncryptorObject() { }

        /// <summary>
        /// Returns true when all four string fields are present; the name suggests the reverse.
        /// </summary>
        internal bool chkisNull()
        {
            if (certSN != null && keyEncrypted != null && aesManagedIV != null && version != null)
                return true;
            return false;
        }
    }

    public class EncryptorData
    {
        internal byte[] keyEncrypted;
        internal byte[] aesManagedIV;
        internal byte[] encData;
        internal string certSN;
        internal EncryptorData()
        {
            keyEncrypted = null;
            aesManagedIV = null;
            encData = null;
            certSN = null;
        }
    }
}
