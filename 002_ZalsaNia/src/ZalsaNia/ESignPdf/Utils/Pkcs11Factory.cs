using System;
using System.Collections.Generic;
using System.IO;

namespace ZalsaNia.ESignPdf.Utils
{
    /// <summary>
    /// Tries each known PKCS#11 driver in order and keeps the first one that yields certificates.
    /// </summary>
    public class Pkcs11Factory
    {
        private Pkcs11Service pkcs11Service;

        private List<KeyValuePair<string, Exception>> exceptionList = new List<KeyValuePair<string, Exception>>();
        public List<KeyValuePair<string, Exception>> ExceptionList
        {
            get { return exceptionList; }
        }

        private List<KeyValuePair<string, string>> driverPaths = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("Bit4xpki", @"c:\windows\system32\bit4xpki.dll"),
                new KeyValuePair<string, string>("Bit4Id", @"c:\windows\system32\bit4ipki.dll"),
                new KeyValuePair<string, string>("SysGillo", @"c:\windows\system32\incryptoki2.dll"),
                new KeyValuePair<string, string>("SysGillo", @"c:\zalsania\config\incryptoki2.dll"),
                new KeyValuePair<string, string>("Gemalto", @"c:\zalsania\config\gclib.dll")
            };

        /// <summary>
        /// New paths go to the front, so they are tried before the built-in drivers.
        /// </summary>
        internal void AddDriverPath(string providerName, string fullPath)
        {
            driverPaths.Insert(0, new KeyValuePair<string, string>(providerName, fullPath));
        }

        internal void Reset()
        {
            pkcs11Service = null;
            exceptionList.Clear();
        }

        internal Pkcs11Service GetPkcs11Service(string pin)
        {
            Reset();
            foreach (KeyValuePair<string, string> pair in driverPaths)
            {
                try
                {
                    string driverPath = pair.Value;
                    // Missing DLLs are skipped without an entry in ExceptionList.
                    if (!File.Exists(driverPath))
                        continue;
                    string providerName = pair.Key;
                    pkcs11Service = new Pkcs11Service(providerName, driverPath, pin);
                    var certs = pkcs11Service.Certificates;
                    // The loop stops at the first token with certificates. When no driver finds
                    // any, pkcs11Service still holds the last one created, with its wrapper
                    // disposed, so a non-null return can have empty or null Certificates.
                    if (certs != null && certs.Count > 0)
                        break;
                    else
                        if (pkcs11Service != null && pkcs11Service.Pkcs11Wrapper != null)
                            pkcs11Service.Pkcs11Wrapper.Dispose();
                }
                catch (Exception ex)
                {
                    // Each failure is recorded by driver path, so callers can see why every driver
                    // failed.
                    exceptionList.Add(new KeyValuePair<string, Exception>(pair.Value, ex));
                    if (pkcs11Service != null && pkcs11Service.Pkcs11Wrapper != null)
                        pkcs11Service.Pkcs11Wrapper.Dispose();
                }
            }
            if (pkcs11Service == null)
            {
                // Only reached when no driver file exists or every constructor threw.
                Console.WriteLine("Error: Smart card not found(Card not inserted / Invalid driver path / etc...)");
                return null;
            }
            return pkcs11Service;
        }

        internal void Dispose()
        {
            Reset();
        }
    }
}
