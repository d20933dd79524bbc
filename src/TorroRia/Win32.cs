namespace TorroRia
{
    using System;
    using System.Runtime.InteropServices;

    // find it here:
    //   http://www.pinvoke.net/default.aspx/crypt32.certcreateselfsigncertificate
    // http://www.pinvoke.net/default.aspx/crypt32/CertCreateSelfSignCertificate.html
    public class Win32
    {
        /// <summary>
        /// Returns a certificate context pointer, or IntPtr.Zero on failure; SetLastError lets
        /// Marshal.GetLastWin32Error read the reason.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern IntPtr CertCreateSelfSignCertificate(IntPtr hProv,
          ref CERT_NAME_BLOB pSubjectIssuerBlob, uint dwFlagsm, ref CRYPT_KEY_PROV_INFO pKeyProvInfo,
          IntPtr pSignatureAlgorithm, IntPtr pStartTime, IntPtr pEndTime, IntPtr other);

        /// <summary>
        /// pcbEncoded receives the encoded length; calling first with pbEncoded null yields the
        /// buffer size to allocate.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CertStrToName(uint dwCertEncodingType,
            string pszX500,
            uint dwStrType,
            IntPtr pvReserved,
            [In, Out]byte[] pbEncoded,
            ref uint pcbEncoded,
            IntPtr other);

        /// <summary>
        /// Pass the context returned by CertCreateSelfSignCertificate; each context is freed
        /// exactly once.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CertFreeCertificateContext(IntPtr hCertStore);

    };
}
