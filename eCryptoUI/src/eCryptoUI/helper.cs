/*
 * Reports a 64-bit process from the pointer size.
 */
using System;

namespace eCryptoUI
{
    class helper
    {
        internal static bool is64Bit
        {
            get { return IntPtr.Size == 8; }
        }
    }
}
