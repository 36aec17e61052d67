/*
 * Answers a PKCS#11 wrapper's PIN request with the PIN held at construction, but only on the first
 * attempt; the secure string is copied to a plain string through a BSTR that is zeroed and freed
 * afterwards.
 */
using System;
using Mo.Gov.LanviZo.Pkcs11;

namespace ZalsaNia.ESignPdf.Utils
{
    internal class PinRequestHandler
    {

        private System.Security.SecureString savedPin;

        internal PinRequestHandler(System.Security.SecureString pin)
        {
            this.savedPin = pin;
        }

        internal void PinRequestCallbackHandler(Pkcs11Wrapper sender, Pkcs11TokenInfo token, int retry, ref bool handlerProcessed, out string pin)
        {
            // A retry count of 1 or more means the saved PIN was already offered once, so it is
            // not offered again.
            if (retry >= 1)
            {
                // Request should fail when retry count >= 1
                handlerProcessed = false;
                pin = null;
                return;
            }

            IntPtr valuePtr = System.Runtime.InteropServices.Marshal.SecureStringToBSTR(this.savedPin);
            try
            {
                pin = System.Runtime.InteropServices.Marshal.PtrToStringBSTR(valuePtr);
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.ZeroFreeBSTR(valuePtr);
            }
            handlerProcessed = true;


        }
    }
}
