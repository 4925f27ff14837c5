// Stand-in for the Idrix CryptoAPI wrapper: the enums and the five advapi32 functions that the
// wrapper calls, declared as on Windows. On this machine advapi32 is native/advapi32.c.
using System;
using System.Runtime.InteropServices;

namespace Idrix
{
    public class Capi
    {
        /// <summary>
        /// Each enum here holds only the one value the wrapper uses, whereas Windows CryptoAPI
        /// defines many more provider types, flags, key specifiers and key parameters.
        /// </summary>
        public enum ProviderType : uint
        {
            PROV_RSA_FULL = 1
        }

        [Flags]
        public enum ContextFlags : uint
        {
            CRYPT_SILENT = 0x40
        }

        public enum KeySpecifier : uint
        {
            AT_SIGNATURE = 2
        }

        public enum KeyParameter : uint
        {
            KP_CERTIFICATE = 26
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptAcquireContext(ref IntPtr hProv, string pszContainer, string pszProvider, uint dwProvType, ContextFlags dwFlags);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptGetUserKey(IntPtr hProv, KeySpecifier dwKeySpec, ref IntPtr hKey);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptGetKeyParam(IntPtr hKey, KeyParameter dwParam, byte[] pbData, ref uint pdwDataLen, uint dwFlags);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptDestroyKey(IntPtr hKey);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptReleaseContext(IntPtr hProv, uint dwFlags);
    }
}
