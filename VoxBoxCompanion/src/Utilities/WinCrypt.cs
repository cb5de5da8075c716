/*
 * P/Invoke declarations for crypt32.dll. CryptQueryObject opens a file's message and certificate
 * store, and CryptMsgGetParam reads one parameter of that message. The IntPtr overload, called
 * with a zero pointer, returns the needed size in pcbData, and the byte[] overload then fills a
 * buffer of that size.
 */
using System;
using System.Runtime.InteropServices;

namespace VoxBoxCompanion.Utilities
{
    /// <summary>
    /// The crypt32.dll calls that read a signed file's CMS message.
    /// </summary>
    internal static class WinCrypt
    {
        /// <summary>
        /// The PKCS #9 counter-signature and signing-time attribute OIDs.
        /// </summary>
        public const string szOID_RSA_counterSign = "1.2.840.113549.1.9.6";
        public const string szOID_RSA_signingTime = "1.2.840.113549.1.9.5";

        [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool CryptQueryObject(int dwObjectType, IntPtr pvObject, int dwExpectedContentTypeFlags, int dwExpectedFormatTypeFlags, int dwFlags,
            out int pdwMsgAndCertEncodingType, out int pdwContentType, out int pdwFormatType, ref IntPtr phCertStore, ref IntPtr phMsg, ref IntPtr ppvContext);

        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CryptMsgGetParam(IntPtr hCryptMsg, int dwParamType, int dwIndex, IntPtr pvData, ref int pcbData);

        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CryptMsgGetParam(IntPtr hCryptMsg, int dwParamType, int dwIndex, [In, Out] byte[] pvData, ref int pcbData);
    }
}
