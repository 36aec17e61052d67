/*
 * eEncryptor passes each file and byte-array encryption or decryption call straight to one
 * eEncryptorAPI created in its constructor, the overloads differing only in whether a PIN, or a
 * pfx and a PIN, goes along. EncryptorObject and EncryptorData hold the same certificate serial,
 * encrypted key and IV fields, the first as strings with a version and two sizes, the second as
 * byte arrays with the encrypted data.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

namespace ZalsaNia.Encrypt
{
    public partial class eEncryptor
    {

        private eEncryptorAPI eAPI;

        public eEncryptor()
        {
            this.eAPI = new eEncryptorAPI();
        }


        internal void Encrypt(string src, string dest, string cert)
        {
            eAPI.EncryptFile(src, dest, cert);
        }

        internal byte[] EncryptData(byte[] data, string cert)
        {
            return eAPI.EncryptData(data, cert);
        }


        internal void Decrypt(string src, string dest)
        {
            eAPI.DecryptFile(src, dest);
        }

        internal void Decrypt(string src, string dest, string PIN)
        {
            eAPI.DecryptFile(src, dest, PIN);
        }

        internal void Decrypt(string src, string dest, string pfx, string PIN)
        {
            eAPI.DecryptFile(src, dest, pfx, PIN);
        }

        internal byte[] DecryptData(byte[] encodedData, string PIN)
        {
            return eAPI.DecryptData(encodedData, PIN);
        }

        internal byte[] DecryptData(byte[] encodedData, string pfx, string PIN)
        {
            return eAPI.DecryptData(encodedData, pfx, PIN);
        }

    }


    /// <summary>
    /// Serializable covers every field, internal ones included.
    /// </summary>
    [Serializable]
    public class EncryptorObject
    {
        internal string certSN;
        internal string keyEncrypted;
        internal string aesManagedIV;
        internal string version;

        /// <summary>
        /// -1 marks a size as unset; chkComplete does not look at either size, so a complete object
        /// may still hold -1.
        /// </summary>
        internal int keySize = -1;
        internal int BlockSize = -1;

        internal EncryptorObject()
        {

        }

        /// <summary>
        /// Returns true only when all four string fields are set.
        /// </summary>
        internal bool chkComplete()
        {
            if ((this.certSN == null) ||
                (this.keyEncrypted == null) ||
                (this.aesManagedIV == null) ||
                (this.version == null))
            {

                return false;
            }


            return true;

        }
    }

    public class EncryptorData
    {
        internal byte[] keyEncrypted;
        internal byte[] aesManagedIV;
        internal byte[] encData;
        internal string certSN;

        /// <summary>
        /// Fields start null, so an unfilled instance is recognisable by null checks.
        /// </summary>
        internal EncryptorData()
        {
            this.keyEncrypted = null;
            this.aesManagedIV = null;
            this.encData = null;
            this.certSN = null;
        }

    }

}
