/*
 * Gathers certificates that allow key encipherment, carry the ZalsaNia certificate policy and have
 * not expired, and keeps them in a shared static list that selectCert later offers to the user.
 * The list is filled either from the current user's personal store by getValidCerts, with a
 * PKCS#11 token fallback, or from a PKCS#7 file by getP7BP7CCert. One of these loaders must run
 * before selectCert, which reads the list directly. Each loader replaces the list instead of
 * appending to it.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using ZalsaNia.ESignPdf.Utils;

namespace eCryptoUI
{
    class X509Cert
    {
        /// <summary>
        /// This field is null before any loader runs, and it is also set to null when the token
        /// fallback throws.
        /// </summary>
        private static List<X509Certificate2> certs;
        

        internal static List<X509Certificate2> getValidCerts()
        {
            certs = new List<X509Certificate2>();
            // MY is the personal store, and OpenExistingOnly keeps the call from creating that
            // store if it is absent.
            X509Store store = new X509Store("MY", StoreLocation.CurrentUser);
            store.Open(OpenFlags.OpenExistingOnly);
            X509Certificate2Collection list = store.Certificates;
            foreach (X509Certificate2 x509 in list)
            {
                if (chkValidCert(x509))
                    certs.Add(x509);
            }
            store.Close();

            // The token is tried only when the store held no certificates at all and
            // helper.is64Bit is false. A store whose certificates all fail the checks does not
            // reach the fallback.
            if (list.Count == 0 && certs.Count == 0 && !helper.is64Bit)
            {
                try
                {
                    Pkcs11Factory pkcs11Factory = new Pkcs11Factory();
                    // Certificates from the token are added without passing through chkValidCert.
                    certs.AddRange(pkcs11Factory.GetPkcs11Service(null).Certificates);
                }
                catch (Exception)
                {
                    // A failure leaves certs null rather than empty, so callers have to handle
                    // null as well as an empty list.
                    certs = null;
                }
            }
            return certs;
        }

        
        internal static X509Certificate2 selectCert()
        {
            X509Certificate2 x509 = null;
            if (certs.Count >= 1)
            {
                X509Certificate2Collection list = new X509Certificate2Collection(certs.ToArray());
                if (list.Count != 0)
                {
                    // SingleSelection returns at most one certificate. Cancel yields an empty
                    // collection, which leaves x509 null.
                    X509Certificate2Collection sl = X509Certificate2UI.SelectFromCollection(list, "Select Certificate", "Select a certificate from the following list to get information on that certificate", X509SelectionFlag.SingleSelection);
                    if (sl.Count != 0)
                        x509 = sl[0];
                }
            }
            return x509;
        }

        internal static bool chkValidCert(X509Certificate2 x509)
        {
            // blExpired starts as true, so a certificate counts as expired unless its date check
            // succeeds.
            bool blKeyEncipherment = false, blZalsania = false, blExpired = true;
            X509KeyUsageFlags flags = X509KeyUsageFlags.KeyEncipherment;
            foreach (X509Extension ext in x509.Extensions)
            {
                
                //key usage 要有 key encipherment
                if (ext is X509KeyUsageExtension)
                {
                    X509KeyUsageExtension keyUsed = (X509KeyUsageExtension)ext;
                    // Any key-usage value that includes KeyEncipherment passes, whatever other
                    // bits are set.
                    if ((X509KeyUsageFlags.None != (keyUsed.KeyUsages & flags)))
                    {
                        blKeyEncipherment = true;
                    }
                }
                else if (ext.Oid.Value.Equals("2.5.29.32")) ////2.5.29.32 = Certificate Policies
                {
                    // The policy text is matched on Windows and its DER bytes on Mono, so any
                    // policy OID that begins with these digits also passes.
                    if (ZalsaNia.Encrypt.eEncryptorAPI.hasZalsaNiaPolicy(ext))
                    {
                        blZalsania = true;
                    }
                }
            }

            //expiry date
                String expiry = x509.GetExpirationDateString();

                // The local-time string is parsed with the current culture and compared against
                // today's midnight. A certificate that expires at 10:00 today therefore still
                // passes later that day.
                DateTime dt = DateTime.Parse(expiry);
                DateTime today = DateTime.Today;
                if (DateTime.Compare(dt, today) >= 0)
                    blExpired = false;



            // A certificate is valid only when all three conditions hold: key encipherment, the
            // policy, and an expiry date that has not passed.
            if (blKeyEncipherment)
            {
                if (blZalsania && !blExpired)
                    return true;
            }
            return false;
        }

        internal static void getP7BP7CCert(string filename)
        {
            certs = new List<X509Certificate2>();

            // Any certificate whose issuer contains this name is dropped, so certificates issued
            // directly by this root are excluded.
            string rootCAName = "zalsaNia Root Certification Authority (G03)";
            X509Certificate2Collection list;

            list = new X509Certificate2Collection();
            try
            {
                // Import works out the format from the file's contents.
                list.Import(filename);
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                // Mono's Import reads no PKCS#7 list; its SignedCms reads the DER one.
                System.Security.Cryptography.Pkcs.SignedCms cms = new System.Security.Cryptography.Pkcs.SignedCms();
                cms.Decode(System.IO.File.ReadAllBytes(filename));
                list = cms.Certificates;
            }

            foreach (X509Certificate2 x509 in list)
            {
                // Each certificate must pass the same validity checks used for the store and must
                // not be issued by the named root.
                if (chkValidCert(x509) && !x509.Issuer.Contains(rootCAName))
                    certs.Add(x509);
            }
        }
    }
}
