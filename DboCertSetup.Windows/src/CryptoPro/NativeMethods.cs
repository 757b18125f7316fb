/*
 * Declares the CryptoAPI and certificate-store entry points, flag values and marshalled structures
 * that the CryptoPro service calls. CSP context, provider and key functions are imported from
 * advapi32, and certificate context and store functions from crypt32. Every import sets
 * SetLastError, so a caller can read Marshal.GetLastWin32Error after a false or zero return.
 */
using System.Runtime.InteropServices;

namespace DboCertSetup.Windows.CryptoPro;

// Raw P/Invoke into the CryptoAPI CSP surface and WinCrypt certificate storage.
internal static class NativeMethods
{
    /// <summary>
    /// A verify context names no container and opens no key, which is enough for enumeration and
    /// provider queries.
    /// </summary>
    public const uint CryptVerifyContext = 0xF0000000;
    public const uint CryptSilent = 0x00000040;

    /// <summary>
    /// Parameter ids for CryptGetProvParam; PpEnumContainers pairs with CryptFirst and CryptNext as
    /// its dwFlags.
    /// </summary>
    public const uint PpEnumContainers = 2;
    public const uint PpLicense = 158;

    public const uint CryptFirst = 1;
    public const uint CryptNext = 2;

    /// <summary>
    /// Key parameter for CryptGetKeyParam that returns the certificate stored with a container key.
    /// </summary>
    public const uint KpCertificate = 26;

    public const uint CertKeyProvInfoPropId = 2;
    /// <summary>
    /// Ored together to form the encoding argument for CertCreateCertificateContext.
    /// </summary>
    public const uint X509AsnEncoding = 1;
    public const uint Pkcs7AsnEncoding = 0x00010000;
    public const uint CertStoreAddReplaceExisting = 3;
    /// <summary>
    /// Location and open flags for CertOpenStore, together with the system-registry provider id
    /// passed as lpszStoreProvider.
    /// </summary>
    public const uint CertSystemStoreCurrentUser = 0x00010000;
    public const uint CertSystemStoreLocalMachine = 0x00020000;
    public const uint CertStoreReadonlyFlag = 0x00008000;
    public const uint CertStoreOpenExistingFlag = 0x00004000;
    public static readonly nint CertStoreProvSystemRegistry = 13;

    /// <summary>
    /// CharSet.Unicode binds the wide-character entry point, so container and provider names are
    /// passed as UTF-16 strings.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool CryptAcquireContext(
        out nint hProv, string? pszContainer, string pszProvider, uint dwProvType, uint dwFlags);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool CryptReleaseContext(nint hProv, uint dwFlags);

    /// <summary>
    /// pdwDataLen is in and out: it carries the buffer size in and the number of bytes written out.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool CryptGetProvParam(
        nint hProv, uint dwParam, [Out] byte[] pbData, ref uint pdwDataLen, uint dwFlags);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool CryptGetUserKey(nint hProv, uint dwKeySpec, out nint phUserKey);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool CryptDestroyKey(nint hKey);

    /// <summary>
    /// pbData may be null to ask only for the required length in pdwDataLen.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool CryptGetKeyParam(
        nint hKey, uint dwParam, [Out] byte[]? pbData, ref uint pdwDataLen, uint dwFlags);

    /// <summary>
    /// Returns a context that must be released with CertFreeCertificateContext, or zero on failure.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true)]
    public static extern nint CertCreateCertificateContext(uint dwCertEncodingType, byte[] pbCertEncoded, int cbCertEncoded);

    [DllImport("crypt32.dll", SetLastError = true)]
    public static extern bool CertFreeCertificateContext(nint pCertContext);

    /// <summary>
    /// A zero hProv lets the system pick the provider; with "MY" it opens the current user's
    /// personal store.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern nint CertOpenSystemStore(nint hProv, string szSubsystemProtocol);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern nint CertOpenStore(nint lpszStoreProvider, uint dwEncodingType, nint hCryptProv, uint dwFlags, string pvPara);

    [DllImport("crypt32.dll", SetLastError = true)]
    public static extern nint CertEnumCertificatesInStore(nint hCertStore, nint pPrevCertContext);

    [DllImport("crypt32.dll", SetLastError = true)]
    public static extern bool CertCloseStore(nint hCertStore, uint dwFlags);

    /// <summary>
    /// Field order follows the native CERT_CONTEXT, so a returned pointer can be read with
    /// Marshal.PtrToStructure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CertContext
    {
        public uint dwCertEncodingType;
        public nint pbCertEncoded;
        public int cbCertEncoded;
        public nint pCertInfo;
        public nint hCertStore;
    }

    /// <summary>
    /// Field order follows CRYPT_KEY_PROV_INFO; the Unicode charset marshals both names as wide
    /// strings.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct CryptKeyProvInfo
    {
        public string pwszContainerName;
        public string pwszProvName;
        public uint dwProvType;
        public uint dwFlags;
        public uint cProvParam;
        public nint rgProvParam;
        public uint dwKeySpec;
    }

    [DllImport("crypt32.dll", SetLastError = true)]
    public static extern bool CertSetCertificateContextProperty(
        nint pCertContext, uint dwPropId, uint dwFlags, ref CryptKeyProvInfo pvData);

    /// <summary>
    /// A zero ppStoreContext means the context of the copy added to the store is not returned to
    /// the caller.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true)]
    public static extern bool CertAddCertificateContextToStore(
        nint hCertStore, nint pCertContext, uint dwAddDisposition, nint ppStoreContext);
}
