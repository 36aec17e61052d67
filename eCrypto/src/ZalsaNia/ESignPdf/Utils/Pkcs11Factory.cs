/*
 * Tries PKCS#11 driver DLLs in list order and keeps the first service whose tokens yield at least
 * one certificate, skipping paths with no file and recording each driver's exception with its path
 * in ExceptionList instead of stopping. The kept service's wrapper stays open for the caller;
 * Dispose releases it and then Reset clears the reference and the exception list, while
 * GetPkcs11Service begins with Reset only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Mo.Gov.LanviZo.Pkcs11;

namespace ZalsaNia.ESignPdf.Utils
{
    public class Pkcs11Factory
    {
        private List<KeyValuePair<string, Exception>> exceptionList = new List<KeyValuePair<string, Exception>>();
        public List<KeyValuePair<string, Exception>> ExceptionList { get { return exceptionList; } }

        private Pkcs11Service pkcs11Service;

        /// <summary>
        /// Order sets priority: earlier entries are tried first, and a provider name may appear
        /// with more than one path, each tried on its own.
        /// </summary>
        private List<KeyValuePair<string, string>> driverPaths = new List<KeyValuePair<string, string>>()
        {
            new KeyValuePair<string, string>("Bit4xpki", @"c:\windows\system32\bit4xpki.dll"),
            new KeyValuePair<string, string>("Bit4Id", @"c:\windows\system32\bit4ipki.dll"),
            new KeyValuePair<string, string>("SysGillo", @"c:\windows\system32\incryptoki2.dll"),
            new KeyValuePair<string, string>("SysGillo", @"c:\zalsania\config\incryptoki2.dll"),
            new KeyValuePair<string, string>("Gemalto", @"c:\zalsania\config\gclib.dll")

        };

        internal void AddDriverPath(string providerName, string fullPath)
        {
            // Inserting at the front means the latest added path is tried first: adding A then B
            // gives B, A, then the defaults.
            this.driverPaths.Insert(0, new KeyValuePair<string, string>(providerName, fullPath));
        }

        internal void Reset()
        {
            this.pkcs11Service = null;
            this.exceptionList.Clear();
        }

        internal Pkcs11Service GetPkcs11Service(string pin)
        {
            Reset();

            foreach (var driverPath in this.driverPaths)
            {
                try
                {

                    string fullPath = driverPath.Value;

                    if (!File.Exists(fullPath))
                    {
                        continue;
                    }

                    string providerName = driverPath.Key;
                    // The constructor loads the driver, installs the PIN and reads certificates,
                    // and can throw; its exception lands in the catch below.
                    this.pkcs11Service = new Pkcs11Service(providerName, fullPath, pin);
                    List<X509Certificate2> certs = pkcs11Service.Certificates;

                    if (certs != null && certs.Count > 0)
                    {
                        break;
                    }
                    else if ((this.pkcs11Service != null) && (this.pkcs11Service.Pkcs11Wrapper != null))
                    {
                        // A driver that loads but finds no certificates is released before the
                        // next one is tried, and is not returned or released again.
                        this.pkcs11Service.Pkcs11Wrapper.Dispose();
                        this.pkcs11Service = null;
                    }
                }
                catch (Exception ex)
                {
                    // Failures are collected per path so a caller can see why each driver was
                    // rejected when null is returned.
                    this.exceptionList.Add(new KeyValuePair<string, Exception>(driverPath.Value, ex));
                    if ((this.pkcs11Service != null) && (this.pkcs11Service.Pkcs11Wrapper != null))
                    {
                        this.pkcs11Service.Pkcs11Wrapper.Dispose();
                    }
                    continue;
                }
            }

            // Null when no listed driver yields a certificate.
            if (this.pkcs11Service == null)
            {
                Console.WriteLine("Error: Smart card not found(Card not inserted / Invalid driver path / etc...)");
                return null;
            }

            return pkcs11Service;
        }

        /// <summary>
        /// The class is not IDisposable, so this must be called explicitly to release the driver.
        /// </summary>
        internal void Dispose(){

            if ((this.pkcs11Service != null) && (this.pkcs11Service.Pkcs11Wrapper != null))
            {
                this.pkcs11Service.Pkcs11Wrapper.Dispose();
            }
            this.Reset();
        }
    }



}
