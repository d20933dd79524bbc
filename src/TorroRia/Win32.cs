/*
 * Builds a self-signed X.509 certificate through crypt32 calls. The X.500 subject string is
 * encoded into a DER name, and the bytes are pinned and passed as a name blob together with
 * key-provider settings that name a fresh container. The returned native certificate context is
 * wrapped in an X509Certificate2 and then released. The two structs mirror the native layouts
 * these calls read, so their field order matters.
 */
namespace TorroRia
{
    using System;
    using System.Runtime.InteropServices;

    // find it here:
    //   http://www.pinvoke.net/default.aspx/crypt32.certcreateselfsigncertificate
    // http://www.pinvoke.net/default.aspx/crypt32/CertCreateSelfSignCertificate.html
    public class Win32
    {
        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern IntPtr CertCreateSelfSignCertificate(IntPtr hProv,
          ref CERT_NAME_BLOB pSubjectIssuerBlob, uint dwFlagsm, ref CRYPT_KEY_PROV_INFO pKeyProvInfo,
          IntPtr pSignatureAlgorithm, IntPtr pStartTime, IntPtr pEndTime, IntPtr other);

        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CertStrToName(uint dwCertEncodingType,
            string pszX500,
            uint dwStrType,
            IntPtr pvReserved,
            [In, Out]byte[] pbEncoded,
            ref uint pcbEncoded,
            IntPtr other);

        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CertFreeCertificateContext(IntPtr hCertStore);

        private const uint X509_ASN_ENCODING = 0x00000001;
        private const uint CERT_X500_NAME_STR = 3;
        private const uint PROV_RSA_FULL = 1;
        private const uint AT_KEYEXCHANGE = 1;

        /// <summary>
        /// A self-signed certificate for the X.500 subject (e.g. "CN=CAJA1"), its key in a new
        /// container of the default RSA provider. Null when crypt32 refuses.
        /// </summary>
        public static System.Security.Cryptography.X509Certificates.X509Certificate2 CrearCertificadoAutofirmado(string sujetoX500)
        {
            uint tamano = 0;
            // The first call passes a null buffer so crypt32 only writes the needed size into
            // tamano; the second call fills a buffer of exactly that size.
            if (!CertStrToName(X509_ASN_ENCODING, sujetoX500, CERT_X500_NAME_STR, IntPtr.Zero, null, ref tamano, IntPtr.Zero))
                return null;
            byte[] codificado = new byte[tamano];
            if (!CertStrToName(X509_ASN_ENCODING, sujetoX500, CERT_X500_NAME_STR, IntPtr.Zero, codificado, ref tamano, IntPtr.Zero))
                return null;

            // Pinning keeps the array from moving while its address sits in the blob that native
            // code reads; it stays pinned until the outer finally, after the certificate has been
            // created.
            GCHandle fijado = GCHandle.Alloc(codificado, GCHandleType.Pinned);
            try
            {
                var nombre = new CERT_NAME_BLOB { cbData = tamano, pbData = fijado.AddrOfPinnedObject() };
                var proveedor = new CRYPT_KEY_PROV_INFO
                {
                    pwszContainerName = "POS_ServidorLocal_" + Guid.NewGuid().ToString("N"),
                    dwProvType = PROV_RSA_FULL,
                    dwKeySpec = AT_KEYEXCHANGE
                };
                // Zero pointers leave the provider handle, signature algorithm, validity times and
                // the last argument for crypt32 to choose.
                IntPtr contexto = CertCreateSelfSignCertificate(IntPtr.Zero, ref nombre, 0, ref proveedor, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                if (contexto == IntPtr.Zero)
                    return null;
                try
                {
                    return new System.Security.Cryptography.X509Certificates.X509Certificate2(contexto);
                }
                finally
                {
                    // Runs whether or not the wrapper is built, so the native context is released
                    // on both paths.
                    CertFreeCertificateContext(contexto);
                }
            }
            finally
            {
                fijado.Free();
            }
        }
    };

    [StructLayout(LayoutKind.Sequential)]
    public struct CERT_NAME_BLOB
    {
        public uint cbData;
        public IntPtr pbData;
    }

    /// <summary>
    /// CharSet.Unicode marshals the two string fields as wide strings, matching the native pointer
    /// fields; fields left unset stay zero or null.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct CRYPT_KEY_PROV_INFO
    {
        public string pwszContainerName;
        public string pwszProvName;
        public uint dwProvType;
        public uint dwFlags;
        public uint cProvParam;
        public IntPtr rgProvParam;
        public uint dwKeySpec;
    }
}
