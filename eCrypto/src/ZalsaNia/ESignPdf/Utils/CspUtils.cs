/*
 * Reads the names of the cryptographic service providers registered under the local machine's
 * provider defaults key, keeps those whose lowercased name lacks "microsoft", and in ChooseToken
 * opens each kept provider in turn without UI; at the first one that opens, it returns the
 * certificate's own private key cast to RSACryptoServiceProvider. Null comes back for a null
 * certificate or when no kept provider opens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;


namespace ZalsaNia.ESignPdf.Utils
{
    public class CspUtils
    {
        private List<string> supportCsps = new List<string>();

        internal static List<string> ListCsps()
        {
            List<string> ret = new List<string>();

            // OpenSubKey returns null when the key is absent, in which case the empty list is
            // returned.
            RegistryKey baseKey =
                Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography\Defaults\Provider");

            if (baseKey != null)
            {
                string[] names = baseKey.GetSubKeyNames();

                if (names != null)
                {
                    ret = new List<string>(names);
                }
                baseKey.Close();
            }

            return ret;
        }

        internal static List<string> ListNonMicrosoftCsps()
        {
            List<string> ret = new List<string>();

            List<string> names = ListCsps();

            foreach (string name in names)
            {
                // The match is a substring test, so any name containing "microsoft" in any letter
                // case is dropped.
                if (!name.ToLower().Contains("microsoft"))
                {
                    ret.Add(name);
                }
            }

            return ret;
        }
      
        internal static RSACryptoServiceProvider ChooseToken(X509Certificate2 x509)
        {
            if (x509 != null)
            {

                CspUtils.ListCsps();
               
                List<String> nonStdCspNames = CspUtils.ListNonMicrosoftCsps();

                if (nonStdCspNames != null)
                {
                    foreach (string cspName in nonStdCspNames)
                    {
                        try
                        {
                            CspParameters cspParams = new CspParameters(1, cspName);
                            // NoPrompt makes opening fail rather than show provider UI.
                            cspParams.Flags = CspProviderFlags.NoPrompt;
                            RSACryptoServiceProvider csp = new RSACryptoServiceProvider(cspParams);
                            csp.Dispose();
                            // The provider opened above is only a probe and is disposed; the key
                            // returned comes from the certificate, not from that provider.
                            csp = (RSACryptoServiceProvider)x509.PrivateKey;
                            return csp;
                        }
                        catch (CryptographicException)
                        {
                            continue;
                        }
                    }
                }

                
            }
            return null;
        }

       
    }
}
