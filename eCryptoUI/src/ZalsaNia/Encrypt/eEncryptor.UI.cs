/*
 * Thin internal wrappers that forward encryption, certificate checking, decryption-method
 * selection and decryption straight to eAPI and return its results unchanged, so callers in this
 * assembly reach that API through eEncryptor.
 */
using System;
using System.Xml.Serialization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ZalsaNia.ESignPdf.Utils;

namespace ZalsaNia.Encrypt
{
    public partial class eEncryptor
    {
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

        /// <summary>
        /// The bool comes back from eAPI as is, and this wrapper adds no checks of its own on pfx
        /// or PIN.
        /// </summary>
        internal bool Decrypt(int type, String dest, String pfx, String PIN)
        {
            return eAPI.Decrypt(type, dest, pfx, PIN);
        }

    }
}
