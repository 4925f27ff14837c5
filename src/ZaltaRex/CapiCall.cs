/*
 * Passes each CryptoAPI call straight to the matching Capi method and returns its success flag,
 * with no logging or error handling of its own. ZalvatiaCryptoInterface.GetCertificate calls them
 * in acquire, get key, read parameter, destroy and release order, and reads the Win32 error itself
 * after a false result.
 */
using System;
using Idrix;

namespace ZaltaRex
{
    public class CapiCall
    {
        public static bool CryptAcquireContextCall(
            ref IntPtr hProv,
            string pszContainer,
            string pszProvider,
            uint dwProvType,
            Capi.ContextFlags dwFlags)
        {
            return Capi.CryptAcquireContext(ref hProv, pszContainer, pszProvider, dwProvType, dwFlags);
        }

        public static bool CryptGetUserKeyCall(
            IntPtr hProv,
            Capi.KeySpecifier dwKeySpec,
            ref IntPtr hKey)
        {
            return Capi.CryptGetUserKey(hProv, dwKeySpec, ref hKey);
        }

        public static bool CryptGetKeyParamCall(
            IntPtr hKey,
            Capi.KeyParameter dwParam,
            byte[] pbData,
            ref uint pdwDataLen,
            uint dwFlags)
        {
            return Capi.CryptGetKeyParam(hKey, dwParam, pbData, ref pdwDataLen, dwFlags);
        }

        /// <summary>
        /// The result goes back unchecked; GetCertificate ignores it during cleanup.
        /// </summary>
        public static bool CryptDestroyKeyCall(
            IntPtr phKey)
        {
            return Capi.CryptDestroyKey(phKey);
        }

        public static bool CryptReleaseContextCall(
            IntPtr hProv,
            uint dwFlags)
        {
            return Capi.CryptReleaseContext(hProv, dwFlags);
        }
    }
}
