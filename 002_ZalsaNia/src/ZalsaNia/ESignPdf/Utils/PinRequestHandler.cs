using System;
using System.Runtime.InteropServices;
using System.Security;
using Mo.Gov.LanviZo.Pkcs11;

namespace ZalsaNia.ESignPdf.Utils
{
    internal class PinRequestHandler
    {
        private SecureString savedPin;
        internal PinRequestHandler(SecureString pin)
        {
            savedPin = pin;
        }
        /// <summary>
        /// The saved PIN is supplied only on the first request. On any retry the handler declines,
        /// so a wrong PIN is not sent again and the card is not locked out by repeated tries.
        /// </summary>
        internal void PinRequestCallbackHandler(Pkcs11Wrapper sender, Pkcs11TokenInfo token, int retry, ref bool handlerProcessed, out string pin)
        {
            if (retry >= 1)
            {
                handlerProcessed = false;
                pin = null;
            }
            else
            {
                // The BSTR from SecureStringToBSTR is never freed here.
                IntPtr stringPtr = Marshal.SecureStringToBSTR(savedPin);
                pin = Marshal.PtrToStringBSTR(stringPtr);
                handlerProcessed = true;
            }
        }
    }
}
