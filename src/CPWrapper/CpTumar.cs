/*
 * Wraps the native cptumar.dll provider through P/Invoke, and adds helpers that turn key container
 * locations into provider profile strings, build a public-key import blob from an X.509
 * SubjectPublicKeyInfo, and encode a recipient's issuer, serial and key secret as ASN.1. The
 * profile helpers share one pattern. Each acquires a context with CRYPT_VERIFYCONTEXT and no
 * container, passes a ContInfoEx through CPGetProvParam with PP_URL_TO_PROF and/or PP_PROF_TO_URL,
 * reads the result from the structure's url field, and releases the context in a finally block.
 * Provider errors are read through GetLastErrorCSP and mostly surface as exceptions whose message
 * is the numeric code. NewProfileFromBlob writes the key bytes to a temp file and hands that path
 * to NewProfileFromPath.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;

using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;

namespace Kz.BelvaTro.CPWrapper
{
    using Asn1 = Org.BouncyCastle.Asn1;

    /// <summary>
    /// CpTumar itself keeps no mutable state, only constants, two static header arrays, native
    /// declarations and static helpers, so every helper that needs a provider context acquires and
    /// releases its own.
    /// </summary>
    public class CpTumar
    {
        internal const uint PUBLICKEYBLOB_OCSP = 65;

        /// <summary>
        /// HP_HASHVAL and HP_HASHSIZE are the CryptoAPI hash parameter ids; the size comes back as
        /// a 4-byte int through the ref int overload of CPGetHashParam, and the value comes back
        /// through the byte[] overload.
        /// </summary>
        internal const uint HP_HASHVAL = 2;
        internal const uint HP_HASHSIZE = 4;

        /// <summary>
        /// The helpers below pass CRYPT_VERIFYCONTEXT with a null container, which gives a context
        /// that opens no key container.
        /// </summary>
        internal const uint CRYPT_NEWKEYSET = 0x8;
        internal const uint CRYPT_VERIFYCONTEXT = 0xF0000000;
        internal const uint CRYPT_EXPORTABLE = 0x00000001;

        /// <summary>
        /// CProv repeats CRYPT_VERIFYCONTEXT as an enum member with the same value, 0xF0000000.
        /// </summary>
        internal enum CProv : uint
        {
            CRYPT_VERIFYCONTEXT = CpTumar.CRYPT_VERIFYCONTEXT
        }

        /// <summary>
        /// ALG_CLASS_ and ALG_TYPE_ values follow the CryptoAPI ALG_ID layout: class in bits 13 to
        /// 15, type in bits 9 to 12, and the sub-id in the low bits. For example, 5&lt;&lt;13 =
        /// 0xA000 and 5&lt;&lt;9 = 0x0A00.
        /// </summary>
        internal const uint ALG_CLASS_KEY_EXCHANGE = (5 << 13);
        internal const uint ALG_TYPE_DH = (5 << 9);

        /// <summary>
        /// 3&lt;&lt;13 = 0x6000 and 3&lt;&lt;9 = 0x0600. ORed with ALG_SID_GOST (32 = 0x20) they
        /// give CALG_GOST = 0x6620.
        /// </summary>
        internal const uint ALG_CLASS_DATA_ENCRYPT = (3 << 13);
        internal const uint ALG_TYPE_BLOCK = (3 << 9);

        internal const uint ALG_SID_EC256_512G_A = 58;

        internal const uint ALG_TYPE_ANY = 0;
        internal const uint ALG_SID_CMP_KEY = 90;
        internal const uint ALG_SID_MAC = 5;
        /// <summary>
        /// ALG_CLASS_HASH is 4&lt;&lt;13 = 0x8000. A hash CALG_ value is this class ORed with
        /// ALG_TYPE_ANY (0) and a sub-id, e.g. 0x8000 | 43 (0x2B) = CALG_SHA_160_HMAC 0x802B.
        /// </summary>
        internal const uint ALG_CLASS_HASH = (4 << 13);
        internal const uint ALG_SID_SHA_160_HMAC = 43;
        internal const uint ALG_SID_SHA_160 = 4;

        /// <summary>
        /// With ALG_CLASS_HASH, the sub-ids 29, 34 and 35 give CALG_TGR3411 0x801D, CALG_TSTRIBOG32
        /// 0x8022 and CALG_TSTRIBOG64 0x8023.
        /// </summary>
        internal const uint ALG_SID_GOST = 32;
        internal const uint ALG_SID_TGR3411 = 29;
        internal const uint ALG_SID_TGR3411_2012_32 = 34;
        internal const uint ALG_SID_TGR3411_2012_64 = 35; 

        internal const string APP_TSP_POLICY = "1.2.3";

        internal const uint DATA_TYPE_TSP_REQ = 4;

        /// <summary>
        /// Several HP_ ids come as pairs: a _SIZE id next to its _DATA id, for the PKCS#7 data and
        /// for the PKCS#9 signed and unsigned attributes.
        /// </summary>
        internal const uint HP_TIME_STAMP_OID = 40;
        internal const uint HP_TIME_STAMP_REQ = 42;
        internal const uint HP_TSTAMP_BODY = 45;
        internal const uint HP_PKCS7_DATA_SIZE = 28;
        internal const uint HP_PKCS7_DATA = 29;
        internal const uint HP_PKCS7_BODY = 20;
        internal const uint HP_PKCS7_CRT_COUNT = 36;
        internal const uint HP_PKCS7_ENUM_CERT = 37;
        internal const uint HP_PKCS7_CERTIFICATE = 35;
        internal const uint HP_TSTAMP_STATUS = 46;
        internal const uint HP_TIME_STAMP_CRT = 41;
        internal const uint HP_TSTAMP_HASH = 47;
        internal const uint HP_TSTAMP_POLICY = 48;
        internal const uint HP_TSTAMP_TIME = 49;
        internal const uint HP_TSTAMP_SN = 50;
        internal const uint HP_TSTAMP_DN = 51;
        internal const uint HP_TSTAMP_NONCE = 52;
        internal const uint HP_PKCS9_CUR_OID = 23;
        internal const uint HP_PKCS9U_SIZE = 26;
        internal const uint HP_PKCS9U_DATA = 27;
        internal const uint HP_PKCS9A_SIZE = 24;
        internal const uint HP_PKCS9A_DATA = 25;
        internal const uint HP_PKCS7_SI_SN = 33;
        internal const uint HP_PKCS7_SI_DN = 34;

        /// <summary>
        /// AT_SIGNATURE and AT_KEYEXCHANGE are the CryptoAPI key spec values. They are taken as
        /// dwKeySpec by CPGetUserKey and CPSignHash, and they are stored in
        /// CryptKeyProvInfo.dwKeySpec.
        /// </summary>
        public const uint AT_SIGNATURE = 2;
        public const uint AT_KEYEXCHANGE = 1;
        /// <summary>
        /// CRYPT_FIRST and CRYPT_NEXT are the CryptoAPI flags for stepping through a provider
        /// enumeration: the first CPGetProvParam call uses CRYPT_FIRST and each later call uses
        /// CRYPT_NEXT.
        /// </summary>
        internal const uint CRYPT_FIRST = 1;
        internal const uint CRYPT_NEXT = 2;
        /// <summary>
        /// Each of these flag values from 0x00080000 to 0x20000000 is one distinct bit, so any of
        /// them can be ORed into a single dwFlags without overlap.
        /// </summary>
        internal const uint CRYPT_SIGN_PKCS7 = 0x00080000;
        internal const uint CRYPT_DEFAULT_MODE = 0x02000000;
        internal const uint CRYPT_OBJECT_CMP = 0x08000000;
        internal const uint CRYPT_OBJECT_CRT = 0x01000000;
        internal const uint CRYPT_OBJECT_OCSP = 0x10000000;
        internal const uint CRYPT_OBJECT_TSP = 0x20000000;

        internal const uint PUBLICKEYBLOB_CMP = 57;
        internal const uint PUBLICKEYBLOB_REQ_P10 = 51;
        internal const uint PKCS7_BASE64_ENCODING = 0x00010000;
        internal const uint SIMPLEBLOB_P7 = 80;

        /// <summary>
        /// The two key usage values, 0x20 and 0x80, are separate single bits and can be combined in
        /// one mask.
        /// </summary>
        internal const uint CRT_KEYUSAGE_KEYENCH = 0x00000020;
        internal const uint CRT_KEYUSAGE_DIGSIGN = 0x00000080;
        internal const uint CRT_PURPOSE_OCSP = 0x00000004;

        internal const uint PKI_CMP_GENP = 22;
        internal const uint PKI_CMP_ERROR = 23;
        internal const uint PKI_CMP_IP = 1;
        internal const uint PKI_CMP_RR = 11;
        internal const uint PKI_CMP_RP = 12;

        /// <summary>
        /// KP_ ids go unchanged as dwParam to CPGetKeyParam and CPSetKeyParam, so each value must
        /// match what cptumar.dll expects.
        /// </summary>
        internal const uint KP_PKCS7_DATA_SIZE = 110;
        internal const uint KP_PKCS7_DATA = 111;
        internal const uint KP_CMP_HASH_ALG = 84;
        internal const uint KP_CMP_ADD_KEY = 79;
        internal const uint KP_CMP_MAC_ALG = 85;
        internal const uint KP_CMP_SND_KID = 86;
        internal const uint KP_CMP_SECRET = 87;
        internal const uint KP_ALGID = 7;
        internal const uint KP_Y = 15;
        internal const uint KP_CERTIFICATE = 26;
        internal const uint KP_CERTIFICATE_CA = 68;
        internal const uint KP_CMP_GEN_OID = 90;
        internal const uint KP_CMP_GEN_VAL = 91;
        internal const uint KP_CMP_OTP = 99;
        internal const uint KP_CMP_GEN_CNT = 92;
        internal const uint KP_OCSP_REP_CRT_STATUS = 123;
        internal const uint KP_OCSP_REP_REV_TIME = 124;
        internal const uint KP_OCSP_REP_REV_REASON = 125;

        internal const uint KP_CRT_USAGE = 101;
        internal const uint KP_CMP_EXP_KEY = 88;
        internal const uint KP_CRT_VFROM = 104;
        internal const uint KP_CRT_VTO = 105;
        internal const uint KP_CRT_PURPOSES = 102;
        internal const uint KP_CRT_ENUM_POLICIES = 103;
        internal const uint KP_OCSP_REP_CRT_SN = 122;
        internal const uint KP_KEY_SN = 52;
        internal const uint KP_USER_KEY = 67;
        internal const uint KP_CMP_STATUS = 77;
        internal const uint KP_CMP_SERVER_WAIT = 78;
        internal const uint KP_CMP_RR_REASON = 95;
        internal const uint KP_CMP_TYPE = 80;
        internal const uint KP_CMP_TRANS_ID = 81;

        /// <summary>
        /// PP_ ids are the dwParam of CPGetProvParam. PP_LAST_ERROR is what GetLastErrorCSP reads.
        /// </summary>
        internal const uint PP_LAST_ERROR = 55;
        internal const uint PP_CNT_KEYS_COUNT = 47;
        internal const uint PP_ENUM_CNT_PRIV_KEYS = 45;
        internal const uint PP_SYS_TIME = 78;

        /// <summary>
        /// OID_PKCS9_TIMESTAMPATTR is the PKCS#9 time-stamp token attribute OID.
        /// </summary>
        internal const string OID_PKCS9_TIMESTAMPATTR = "1.2.840.113549.1.9.16.2.14";
        internal const string CMP_GENERAL_GET_KEY = "1.3.6.1.5.5.7.4.50.2";

        /// <summary>
        /// APP_CRT_POLICY_SERVER and APP_CRT_POLICY_USERS sit one arc below APP_CRT_POLICY, ending
        /// in .1 and .2.
        /// </summary>
        internal const string APP_CRT_POLICY = "1.2.398.3.5.2.30";
        internal const string APP_CRT_POLICY_SERVER = "1.2.398.3.5.2.30.1";
        internal const string APP_CRT_POLICY_USERS = "1.2.398.3.5.2.30.2";
        internal const string CMP_GENERAL_DEP_KEY = "1.3.6.1.5.5.7.4.50.1";

        /// <summary>
        /// 0xAA3A = ALG_CLASS_KEY_EXCHANGE 0xA000 | ALG_TYPE_DH 0x0A00 | ALG_SID_EC256_512G_A 58
        /// (0x3A). CALG_CMP_KEY 0xA05A has the same class, ALG_TYPE_ANY and sub-id 90 (0x5A).
        /// </summary>
        internal const uint CALG_EC256_512G_A = 0xAA3A;
        internal const uint CALG_CMP_KEY = 0xA05A;
        internal const uint CALG_SHA_160_HMAC = 0x802B;
        /// <summary>
        /// CALG_SHA_160 0x8004 and CALG_MAC 0x8005 are ALG_CLASS_HASH with sub-ids 4 and 5.
        /// </summary>
        internal const uint CALG_SHA_160 = 0x8004;
        internal const uint CALG_TGR3411 = 0x801D;
        internal const uint CALG_GOST = 0x6620;
        internal const uint CALG_TSTRIBOG32 = 0x8022;
        internal const uint CALG_TSTRIBOG64 = 0x8023;
        internal const uint CALG_MAC = 0x8005;

        /// <summary>
        /// The two 16-byte headers differ only at index 4 (0x4C against 0x4A).
        /// Create2015KeyStructure picks one by the key's algorithm and copies it unchanged to the
        /// front of the import blob.
        /// </summary>
        internal static readonly byte[] header2015_2A4C = new byte[] {0x06, 0x20, 0x00, 0x00, 0x4C, 0x2A, 0x00, 0x00, 0x00, 0x45, 0x43, 0x33, 0x00, 0x04, 0x00, 0x00};
        internal static readonly byte[] header2015_2A4A = new byte[] {0x06, 0x20, 0x00, 0x00, 0x4A, 0x2A, 0x00, 0x00, 0x00, 0x45, 0x43, 0x33, 0x00, 0x04, 0x00, 0x00};

        //REASON
        public const int REASON_keyCompromise = 1;
        public const int REASON_cACompromise = 2;
        public const int REASON_affiliationChanged = 3;
        public const int REASON_superseded = 4;
        public const int REASON_cessationOfOperation = 5;
        public const int REASON_certificateHold = 6;
        /// <summary>
        /// No constant is defined for the value 7; 8 follows 6 directly, as in the X.509 CRL reason
        /// codes.
        /// </summary>
        public const int REASON_removeFromCRL = 8;
        public const int REASON_privilegeWithdrawn = 9;
        public const int REASON_aACompromise = 10;

        /// <summary>
        /// PP_URL_TO_PROF makes the provider fill a ContInfoEx's fields from the profile string
        /// placed in url. PP_PROF_TO_URL does the reverse and writes a profile string back into
        /// url. Both go through CPGetProvParam even though they convert data.
        /// </summary>
        internal const uint PP_URL_TO_PROF = 64;
        internal const uint PP_PROF_TO_URL = 65;

        /// <summary>
        /// PUBLICKEYBLOB is the standard CryptoAPI public key blob type, given as dwBlobType to
        /// CPExportKey.
        /// </summary>
        internal const uint PUBLICKEYBLOB = 6;

        /// <summary>
        /// With this property id, CertGetCertificateContextProperty returns data laid out as
        /// CryptKeyProvInfo.
        /// </summary>
        internal const uint CERT_KEY_PROV_INFO_PROP_ID = 2;

        /// <summary>
        /// ECGostSignature equals CALG_EC256_512G_A (43578 = 0xAA3A). In each RSA pair, the
        /// signature value is the exchange value plus 1024, e.g. 42064 = 41040 + 1024.
        /// </summary>
        public const int ECGostSignature = 43578;
        public const int ECGostExchange = 41029;
        public const int ECGostExchange2015_512 = 41035;
        public const int ECGostSign2015_512 = 10828;
        public const int RSA1024Signature = 42064;
        public const int RSA1024Exchange = 41040;
        public const int RSA1536Signature = 42065;
        public const int RSA1536Exchange = 41041;
        public const int RSA2048Signature = 42066;
        public const int RSA2048Exchange = 41042;

        public const string GOST3411withECGOST3410 = "GOST3411withECGOST3410";
        public const string SHA256WITHRSA = "SHA256WITHRSA";
        public const string SHA1WITHRSA = "SHA1WITHRSA";

        #region Native definitions

        /// <summary>
        /// With ByValArray and SizeConst = 1, the marshaller copies one byte inline after cbData,
        /// not a pointer to a buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal class DATA_BLOB
        {
            internal uint cbData;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
            internal byte[] pbData;
        }

        /// <summary>
        /// LayoutKind.Sequential maps fields to the native record by position, so their order and
        /// types must not change. The string fields have no MarshalAs, so they marshal as ANSI
        /// string pointers by default.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal class CntPrivateKey
        {
            internal IntPtr hKey;
            internal uint algID;
            [MarshalAs(UnmanagedType.Bool)]
            internal bool exp;
            internal uint state;
            internal string szOID;
            internal string createTime;
            DATA_BLOB serialNum;
            DATA_BLOB internalKey;
            DATA_BLOB certificate;
        }

        /// <summary>
        /// Matches crypt32's CRYPT_KEY_PROV_INFO: two wide-string pointers, provider type, flags,
        /// the count and pointer of a CryptKeyProvParam array, and the key spec.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal class CryptKeyProvInfo
        {
            [MarshalAs(UnmanagedType.LPWStr)] public string pwszContainerName;
            [MarshalAs(UnmanagedType.LPWStr)] public string pwszProvName;

            public uint dwProvType;
            public uint dwFlags;
            public uint cProvParam;
            public IntPtr rgProvParam;
            public uint dwKeySpec;
        }

        /// <summary>
        /// The provider both reads and writes this record through the ref overload of
        /// CPGetProvParam. All of its text and byte fields are fixed-size inline buffers, so
        /// Marshal.SizeOf gives the full record size that the helpers pass as pdwDataLen. With no
        /// CharSet set, each ByValTStr is ANSI, one byte per character.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct ContInfoEx
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            internal string name;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            internal string dev;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            internal string user;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            internal string pass;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            internal string param;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            internal string cont;
            internal int alg_exch;
            internal int alg_sign;
            /// <summary>
            /// sn_size tells the provider how many leading bytes of the 64-byte sn buffer hold the
            /// serial.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            internal byte[] sn;
            internal int sn_size;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            internal string alt_dev;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
            internal string url;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct CryptKeyProvParam
        {
            public uint dwParam;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
            internal byte[] pbData;
            public uint cbData;
            public uint dwFlags;
        }

        /// <summary>
        /// The container name must be a null-terminated ASCII byte array, as getNullTerminatedData
        /// builds it, or null. The string overload further down wraps this call.
        /// </summary>
        [DllImport("cptumar.dll", SetLastError = true)]
        internal static extern bool CPAcquireContext(
           out IntPtr phProv,
           byte[] pszContainer,
           uint dwFlags,
           IntPtr pPersonalityID);

        /// <summary>
        /// Three overloads marshal pbData as a raw pointer, as a single int, or as a ContInfoEx.
        /// GetLastErrorCSP uses the int form with a 4-byte length. The ContInfoEx overload is the
        /// only one declared without SetLastError.
        /// </summary>
        [DllImport("cptumar.dll", SetLastError = true)]
        internal static extern bool CPGetProvParam(
          IntPtr hProv,
          uint dwParam,
          IntPtr pbData,
          ref uint pdwDataLen,
          uint dwFlags
        );

        [DllImport("cptumar.dll", SetLastError = true)]
        internal static extern bool CPGetProvParam(
          IntPtr hProv,
          uint dwParam,
          ref int pbData,
          ref uint pdwDataLen,
          uint dwFlags
        );

        [DllImport("cptumar.dll")]
        internal static extern bool CPGetProvParam(
          IntPtr hProv,
          uint dwParam,
          ref ContInfoEx pbData,
          ref uint pdwDataLen,
          uint dwFlags
        );

        [DllImport("cptumar.dll", SetLastError = true)]
        internal static extern bool CPReleaseContext(IntPtr hProv, uint dwFlags);

        [DllImport("cptumar.dll", SetLastError = true)]
        internal static extern bool CPSetProvParam(
          uint hProv,
          uint dwParam,
          ref byte pbData,
          uint dwFlags
        );

        [DllImport("cptumar.dll", SetLastError = true)]
        internal static extern bool CPDeriveKey(
          uint hProv,
          uint AlgId,
          uint hBaseData,
          uint dwFlags,
          ref uint phKey
        );

        [DllImport("cptumar.dll", SetLastError = true)]
        internal static extern bool CPDestroyKey(IntPtr hProv, IntPtr hKey);

        [DllImport("cptumar.dll", SetLastError = true)]
        internal static extern bool CPDuplicateKey(
           uint hProv,
           uint hKey,
           ref uint pdwReserved,
           uint dwFlags,
           ref uint phKey);

        /// <summary>
        /// pdwDataLen is in/out: the caller sets it to the capacity of pbData, and the provider
        /// returns the number of bytes it used.
        /// </summary>
        [DllImport("cptumar.dll", SetLastError = true)]
        internal static extern bool CPExportKey(
           IntPtr hProv,
           IntPtr hKey,
           IntPtr hExpKey,
           uint dwBlobType,
           uint dwFlags,
           [Out] byte[] pbData,
           ref uint pdwDataLen);

        [DllImport("cptumar.dll", SetLastError = true)]
        internal static extern bool CPGenKey(
          IntPtr hProv,
          uint AlgId,
          uint dwFlags,
          out IntPtr phKey);

        [DllImport("cptumar.dll", SetLastError = true)]
        internal static extern bool CPGenRandom(IntPtr hProv, uint dwLen, IntPtr pbBuffer);

        /// <summary>
        /// The byte[] overload returns variable-length key values. The ref int overload returns a
        /// single 4-byte value, so pdwDataLen should be 4 for it.
        /// </summary>
        [DllImport("cptumar.dll", SetLastError = true)]
        internal static extern bool CPGetKeyParam(
           IntPtr hProv,
           IntPtr hKey,
           uint dwParam,
           byte[] pbData,
           ref uint pdwDataLen,
           uint dwFlags);

        [DllImport("cptumar.dll", SetLastError = true)]
        internal static extern bool CPGetKeyParam(
           IntPtr hProv,
           IntPtr hKey,
           uint dwParam,
           ref int pbData,
           ref uint pdwDataLen,
           uint dwFlags);

        [DllImport("cptumar.dll", SetLastError = true)]
        internal static extern bool CPGetUserKey(
           IntPtr hProv,
           uint dwKeySpec,
           out IntPtr phUserKey);

        [DllImport("cptumar.dll", SetLastError = true)]
        internal static extern bool CPImportKey(
           IntPtr hProv,
           [In] byte[] pbData,
           [In] uint dwDataLen,
           IntPtr hImpKey,
           uint dwFlags,
           out IntPtr phKey);

        [DllImport("cptumar.dll", SetLastError = true)]
        internal static extern bool CPSetKeyParam(
           IntPtr hProv,
           IntPtr hKey,
           uint dwParam,
           byte[] pbData,
           uint dwFlags);

        /// <summary>
        /// CPDecrypt works on pbData in place: pdwDataLen goes in as the ciphertext length and
        /// comes back as the plaintext length. Final marks the last block.
        /// </summary>
        [DllImport("cptumar.dll", SetLastError = true)]
        internal static extern bool CPDecrypt(
           IntPtr hProv,
           IntPtr hKey,
           IntPtr hHash,
           [MarshalAs(UnmanagedType.Bool)] bool Final,
           uint dwFlags,
           [Out] byte[] pbData,
           [In, Out] ref uint pdwDataLen);

        /// <summary>
        /// CPEncrypt also works in place: pdwDataLen is the data length in and out, and dwBufLen is
        /// the capacity of pbData.
        /// </summary>
        [DllImport("cptumar.dll", SetLastError = true)]
        internal static extern bool CPEncrypt(
           IntPtr hProv,
           IntPtr hKey,
           IntPtr hHash,
           [MarshalAs(UnmanagedType.Bool)] bool Final,
           uint dwFlags,
           [Out] byte[] pbData,
           [In, Out] ref uint pdwDataLen,
           [In, Out] ref uint dwBufLen);

        [DllImport("cptumar.dll", SetLastError = true)]
        internal static extern bool CPCreateHash(
           IntPtr hProv,
           uint AlgId,
           uint hKey,
           uint dwFlags,
           out IntPtr phHash);

        [DllImport("cptumar.dll", SetLastError = true)]
        internal static extern bool CPDestroyHash(IntPtr hProv, IntPtr hHash);

        [DllImport("cptumar.dll", SetLastError = true)]
        internal static extern bool CPDuplicateHash(
           IntPtr hProv,
           IntPtr hHash,
           uint pdwReserved,
           uint dwFlags,
           out IntPtr phHash);

        /// <summary>
        /// Two overloads of CPGetHashParam, as for keys: a single int for sizes and a byte buffer
        /// with an in/out length for values.
        /// </summary>
        [DllImport("cptumar.dll", SetLastError = true)]
        internal static extern bool CPGetHashParam(
           IntPtr hProv,
           IntPtr hHash,
           uint dwParam,
           ref int pbData,
           ref uint pdwDataLen,
           uint dwFlags);

        [DllImport("cptumar.dll", SetLastError = true)]
        internal static extern bool CPHashData(IntPtr hProv, IntPtr hHash,
           [In] byte[] pbData,
           uint dwDataLen,
           uint dwFlags);

        [DllImport("cptumar.dll", SetLastError = true)]
        internal static extern bool CPGetHashParam(
           IntPtr hProv,
           IntPtr hHash,
           uint dwParam,
           [Out] byte[] pbData,
           [In, Out] ref uint pdwDataLen,
           uint dwFlags);

        [DllImport("cptumar.dll", SetLastError = true)]
        internal static extern bool CPHashSessionKey(
           uint hProv,
           uint hHash,
           uint hKey,
           uint dwFlags);

        [DllImport("cptumar.dll", SetLastError = true)]
        internal static extern bool CPSetHashParam(
           IntPtr hProv,
           IntPtr hHash,
           uint dwParam,
           byte[] pbData,
           uint dwFlags);

        /// <summary>
        /// The signature is written to pbData with its length in pdwDataLen. dwKeySpec selects the
        /// context's AT_SIGNATURE or AT_KEYEXCHANGE key.
        /// </summary>
        [DllImport("cptumar.dll", SetLastError = true)]
        internal static extern bool CPSignHash(
           IntPtr hProv,
           IntPtr hHash,
           uint dwKeySpec,
           [In, MarshalAs(UnmanagedType.LPWStr)] string sDescription,
           uint dwFlags,
           [Out] byte[] pbData,
           [In, Out] ref uint pdwDataLen);

        /// <summary>
        /// hPubKey is a key handle such as one CPImportKey returns. The signature is checked
        /// against the hash already built in hHash.
        /// </summary>
        [DllImport("cptumar.dll", SetLastError = true)]
        internal static extern bool CPVerifySignature(IntPtr hProv,
           IntPtr hHash,
           byte[] pbSignature,
           uint dwSigLen,
           IntPtr hPubKey,
           [In, MarshalAs(UnmanagedType.LPWStr)] string sDescription,
           uint dwFlags);

        /// <summary>
        /// With CharSet.Auto, the wide-character version is bound on Windows. The message goes to
        /// an attached debugger.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        internal static extern void OutputDebugString(string message);

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool FreeLibrary(IntPtr hModule);

        /// <summary>
        /// CryptoAPI style: a call with a zero pvData reports the needed size in pdwDataLen, and a
        /// second call with a buffer of that size fills it.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        internal static extern bool CertGetCertificateContextProperty(
          IntPtr pCertContext,
          uint dwPropId,
          IntPtr pvData,
          [In, Out] ref uint pdwDataLen);
        #endregion Native definitions

        #region functions

        /// <summary>
        /// Holds one recipient's issuer name, certificate serial and key secret bytes. The
        /// DerSequence constructor reads SEQUENCE { SEQUENCE { issuer, serial }, OCTET STRING }.
        /// ToAsn1Object writes that same form inside one more SEQUENCE, so its output must be
        /// unwrapped one level before it is passed back in.
        /// </summary>
        internal class RecipientInfGamma : Asn1Encodable
        {
            Asn1.X509.X509Name dnIssuerRecipient;
            DerInteger snRecipient;

            byte[] keySecret;

            internal X509Name Issuer => dnIssuerRecipient;
            internal DerInteger SerialNumber => snRecipient;
            internal byte[] KeySecret => keySecret;

            /// <summary>
            /// Issuer and serial are read at der[0][0] and der[0][1], and the secret at der[1]. A
            /// different shape throws InvalidCastException, too few elements throws on indexing,
            /// and extra elements are ignored.
            /// </summary>
            internal RecipientInfGamma(DerSequence der)
            {
                //0-Issuer
                //1-Serial
                dnIssuerRecipient = X509Name.GetInstance((Asn1Sequence)(((DerSequence)(der[0]))[0]));
                snRecipient = (DerInteger)(((DerSequence)(der[0]))[1]);

                //1
                keySecret = ((DerOctetString)(der[1])).GetOctets();
            }

            /// <summary>
            /// The copy shares the same X509Name, DerInteger and keySecret array with rg, so
            /// changing the array's bytes through one instance shows in the other.
            /// </summary>
            public RecipientInfGamma(RecipientInfGamma rg)
            {
                this.dnIssuerRecipient = rg.dnIssuerRecipient;
                this.snRecipient = rg.snRecipient;
                this.keySecret = rg.keySecret;
            }

            /// <summary>
            /// Issuer and serial come from the recipient certificate, so the pair identifies that
            /// certificate. enc is kept by reference, not copied.
            /// </summary>
            internal RecipientInfGamma(Org.BouncyCastle.X509.X509Certificate certRecipient, byte[] enc)
            {
                keySecret = enc;
                dnIssuerRecipient = certRecipient.IssuerDN;
                snRecipient = new DerInteger(certRecipient.SerialNumber);
            }

            /// <summary>
            /// For example, the result is SEQUENCE { SEQUENCE { SEQUENCE { issuer, serial }, OCTET
            /// STRING keySecret } }, with the octet string built as a BerOctetString.
            /// </summary>
            public override Asn1Object ToAsn1Object()
            {
                Asn1EncodableVector encIssuerSerial = new Asn1EncodableVector();
                Asn1EncodableVector encVec = new Asn1EncodableVector();
                encVec.Add(dnIssuerRecipient);
                encVec.Add(snRecipient);
                encIssuerSerial.Add(new DerSequence(encVec));

                DerOctetString derOctKeySecret = new BerOctetString(keySecret);
                encIssuerSerial.Add(derOctKeySecret);

                return new DerSequence(new Asn1EncodableVector() { new DerSequence(encIssuerSerial) });
            }
        }

        /// <summary>
        /// Reads the provider's last error as a 4-byte int through PP_LAST_ERROR. If the query on
        /// hCryptProv fails, it is repeated with IntPtr.Zero. If both fail, err stays 0.
        /// </summary>
        internal static int GetLastErrorCSP(IntPtr hCryptProv)
        {
            int err = 0;
            try
            {
                uint bufSize = 4;
                if (!CPGetProvParam(hCryptProv, PP_LAST_ERROR, ref err, ref bufSize, 0))
                {
                    CPGetProvParam(IntPtr.Zero, PP_LAST_ERROR, ref err, ref bufSize, 0);
                }
            }
            catch (Exception ex)
            {
                // Like the other helpers here, this rethrows a plain Exception that carries only
                // the message, so callers see neither the original exception type nor its stack
                // trace.
                throw new Exception(ex.Message);
            }
            return err;
        }

        /// <summary>
        /// Открывает дескриптор контейнера закрытого ключа и возвращает
        /// Уникальный дескриптор в созданном контейнере
        /// </summary>
        /// <param name="phProv">Дескриптор контейнера</param>
        /// <param name="pszContainer">Указатель на ASCII-строку,
        /// которая определяет ключевой контейнер</param>
        /// <param name="dwFlags">Дополнительная информация, указывающая
        /// как получить дескриптор контейнера ключа</param>
        internal static void CPAcquireContext(out IntPtr phProv,
                                     string pszContainer,
                                     uint dwFlags)
        {
            // A null container name stays null and reaches the provider as no container. On
            // failure, the message is "CPAcquireContext error: " followed by the decimal code.
            if (!CPAcquireContext(out phProv, getNullTerminatedData(pszContainer), dwFlags, IntPtr.Zero))
            {
                throw new Exception("CPAcquireContext error: " + GetLastErrorCSP(phProv).ToString());
            }
        }

        /// <summary>
        /// Does a round trip: the provider parses profile into a ContInfoEx, the password and
        /// serial are replaced, and the provider rebuilds a profile string into result. Every
        /// failure throws, so whenever this method returns, the value is 0.
        /// </summary>
        public static int ConvertProfileToUrlSn(string profile, string password, byte[] sn,
             ref string result)
        {
            IntPtr hCryptProv = IntPtr.Zero;
            int lastError = 0;
            try
            {
                // A verify-only context with no container is enough for the two conversion calls.
                if (!CPAcquireContext(out hCryptProv, null, CRYPT_VERIFYCONTEXT, IntPtr.Zero))
                {
                    lastError = GetLastErrorCSP(hCryptProv);
                    throw new Exception(lastError.ToString());
                }
                //структура ContInfoEx пробрасывается по указателю
                ContInfoEx pbData = new ContInfoEx();
                pbData.url = profile;
                //Устанавливает параметры провайдера
                uint pdwDataLen = (uint)Marshal.SizeOf(pbData);
                if (!CPGetProvParam(hCryptProv, PP_URL_TO_PROF, ref pbData, ref pdwDataLen, 0))
                {
                    lastError = GetLastErrorCSP(hCryptProv);
                    throw new Exception(lastError.ToString());
                }
                // Setting these after PP_URL_TO_PROF replaces whatever was parsed from the
                // profile. After that call the marshaller has filled sn as a 64-byte array, so an
                // sn longer than 64 bytes ends in an IndexOutOfRangeException.
                pbData.pass = password;
                pbData.sn_size = sn.Length;
                for (int i = 0; i < sn.Length; i++)
                {
                    pbData.sn[i] = sn[i];
                }
                //Получает параметры провайдера
                if (!CPGetProvParam(hCryptProv, PP_PROF_TO_URL, ref pbData, ref pdwDataLen, 0))
                {
                    lastError = GetLastErrorCSP(hCryptProv);
                    throw new Exception(lastError.ToString());
                }
                // url now holds the profile rebuilt from the parsed fields with the new password
                // and serial.
                result = pbData.url;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            finally
            {
                // The release runs on success and on every failure, after the catch has rewrapped
                // the exception.
                if (hCryptProv != IntPtr.Zero)
                {
                    CPReleaseContext(hCryptProv, 0);
                }
            }

            return lastError;
        }

        /// <summary>
        /// Does the same round trip as ConvertProfileToUrlSn but keeps the parsed serial. Error
        /// reporting differs: if acquiring the context or PP_URL_TO_PROF fails, the nonzero code is
        /// returned and result is left untouched, while a failure of PP_PROF_TO_URL throws. A
        /// return of 0 means result was set.
        /// </summary>
        public static int ConvertProfileToUrl(string profile, string password, string path,
             ref string result)
        {
            IntPtr hCryptProv = IntPtr.Zero;
            int lastError = 0;
            try
            {
                if (!CPAcquireContext(out hCryptProv, null, CRYPT_VERIFYCONTEXT, IntPtr.Zero))
                {
                    lastError = GetLastErrorCSP(hCryptProv);
                    return lastError;
                }
                //структура ContInfoEx пробрасывается по указателю
                ContInfoEx pbData = new ContInfoEx();
                pbData.url = profile;
                //Устанавливает параметры провайдера
                uint pdwDataLen = (uint)Marshal.SizeOf(pbData);
                if (!CPGetProvParam(hCryptProv, PP_URL_TO_PROF, ref pbData, ref pdwDataLen, 0))
                {
                    lastError = GetLastErrorCSP(hCryptProv);
                    return lastError;
                }
                // Only the password is replaced. The serial and all other fields keep what
                // PP_URL_TO_PROF parsed.
                pbData.pass = password;
                //Получает параметры провайдера
                if (!CPGetProvParam(hCryptProv, PP_PROF_TO_URL, ref pbData, ref pdwDataLen, 0))
                {
                    lastError = GetLastErrorCSP(hCryptProv);
                    throw new Exception(lastError.ToString());
                }
                result = pbData.url;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            finally
            {
                if (hCryptProv != IntPtr.Zero)
                {
                    CPReleaseContext(hCryptProv, 0);
                }
            }

            return lastError;
        }
        
        internal static string NewProfileFromPath(string bin_path, string pass, ref string result)
        {
            IntPtr hCryptProv = IntPtr.Zero;
            try
            {                
                //Получить имя ключевого контейнера
                string container = Path.GetFileNameWithoutExtension(bin_path);

                //Получить имя  каталога с ключевыми контейнерами
                string dirName = Path.GetDirectoryName(Path.GetFullPath(bin_path));

                //Получить расширение ключевым контейнерам
                string types = Path.GetExtension(bin_path);

                //Задать параметры провайдера
                ContInfoEx pbData = new ContInfoEx();
                //Расширение
                pbData.cont = types.TrimStart('.');
                //Устройство
                pbData.dev = "file";
                //Полный путь
                pbData.param = dirName;
                //Имя
                pbData.user = container;
                //Контейнер
                pbData.url = container;
                //Пароль
                pbData.pass = pass;

                 
                // The size is taken before the context is acquired. Only PP_PROF_TO_URL is called,
                // with no parse step, because every field already comes from the path.
                uint pdwDataLen = (uint)Marshal.SizeOf(pbData);

                if (!CPAcquireContext(out hCryptProv, null, CRYPT_VERIFYCONTEXT, IntPtr.Zero))
                {
                    int lastError = GetLastErrorCSP(hCryptProv);
                    // A provider failure is thrown with its error code as the message.
                    throw new Exception(lastError.ToString());
                }

                if (!CPGetProvParam(hCryptProv, PP_PROF_TO_URL, ref pbData, ref pdwDataLen, 0))
                {
                    int lastError = GetLastErrorCSP(hCryptProv);
                    throw new Exception(lastError.ToString());
                }

                // url was set to the container name above; after the call it holds the profile
                // string the provider built.
                result = pbData.url;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            finally
            {
                if (hCryptProv != IntPtr.Zero)
                {
                    CPReleaseContext(hCryptProv, 0);
                }
            }

            return result;
        }


        /// <summary>
        /// type 0, 1 and 2 choose the extensions "bin", "pfx" and "p12". Any other value leaves the
        /// extension empty, and the provider refuses the profile.
        /// </summary>
        internal static string NewProfileFromBlob(byte[] blob, int type, string pass, ref string result)
        {

            // container starts empty and is also passed by ref to NewProfileFromPath, which
            // overwrites it and returns the same string.
            string container = "";
            string tempPath = null;
            try
            {
                string typeOfKey = "";
                switch (type)
                {
                    case 0: typeOfKey = "bin"; break;
                    case 1: typeOfKey = "pfx"; break;
                    case 2: typeOfKey = "p12"; break;
                }

                // Every call writes a new file of its own in the temp directory, readable by this
                // user only. The profile opens it for as long as its keys are used, so it is
                // deleted when the process exits, or at once when the profile cannot be built.
                tempPath = Path.Combine(Path.GetTempPath(), "temp_key_" + Guid.NewGuid().ToString("N") + "." + typeOfKey);
                // For type 1, the name is temp_key_ plus 32 hex digits plus ".pfx". CreateNew
                // throws IOException if a file with that name already exists.
                var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
                if (!OperatingSystem.IsWindows())
                    options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;

                FileStream file = new FileStream(tempPath, options);

                // The whole blob is written and the stream closed before the provider opens the
                // file. blob must not be null.
                file.Write(blob, 0, blob.Length);
                file.Close();

                // The returned profile's container part is the temp file's name.
                container = NewProfileFromPath(tempPath, pass, ref container);
                result = container;
                // The delete handler is registered only after the profile has been built. On
                // failure, the catch deletes the file instead, so each temp file has exactly one
                // cleanup path.
                AppDomain.CurrentDomain.ProcessExit += (sender, e) => File.Delete(tempPath);
            }
            catch (Exception ex)
            {
                // tempPath is set before the file is created, so a failure in creating, writing or
                // profile building reaches this delete.
                if (tempPath != null)
                    File.Delete(tempPath);
                throw new Exception(ex.Message);

            }
            return container;
        }

        /// <summary>
        /// Builds the import blob as the 16-byte header, then the DER encoding of the algorithm
        /// parameters, then the public key bytes without their first three. AlgorithmID.Parameters
        /// must be present.
        /// </summary>
        internal static byte[] Create2015KeyStructure(SubjectPublicKeyInfo keyInfo)
        {
            int pos = 0;
            byte[] header = null;
            // The string form of AlgorithmID is compared exactly to two fixed strings. A match
            // picks header2015_2A4A, and any other algorithm gets header2015_2A4C.
            if (keyInfo.AlgorithmID.ToString() == "1.2.398.3.10.1.1.2.1.1" ||
                keyInfo.AlgorithmID.ToString() == "1.2.398.3.10.1.1.2.1.1!3") //представительский ключ
            {
                header = header2015_2A4A;
            }
            else
            {
                header = header2015_2A4C;
            }
            //заголовок + параметры алгоритма (DER-код OID) + Q - открытый ключ
            byte[] keyToImport = new byte[header.Length + keyInfo.AlgorithmID.Parameters.GetEncoded().Length + keyInfo.PublicKeyData.GetBytes().Length - 3];

            for (int i = 0; i < header.Length; i++)
            {
                keyToImport[pos] = header[i];
                pos++;
            }
            for (int i = 0; i < keyInfo.AlgorithmID.Parameters.GetEncoded().Length; i++)
            {
                keyToImport[pos] = keyInfo.AlgorithmID.Parameters.GetEncoded()[i];
                pos++;
            }
            // Copying starts at index 3 of the key bytes, so the first three bytes are dropped and
            // the remaining K − 3 fill the rest of the array.
            for (int i = 0; i < keyInfo.PublicKeyData.GetBytes().Length - 3; i++)
            {
                keyToImport[pos] = keyInfo.PublicKeyData.GetBytes()[i + 3];
                pos++;
            }
            return keyToImport;
        }

        /// <summary>
        /// Returns the ASCII bytes plus one trailing zero that new byte[] leaves in place. For
        /// example, "abc" gives {0x61, 0x62, 0x63, 0x00}. null gives null, and the ASCII encoder
        /// replaces non-ASCII characters.
        /// </summary>
        internal static byte[] getNullTerminatedData(string data)
        {
            if (data == null)
            {
                return null;
            }
            else
            {
                byte[] res = new byte[data.Length + 1];
                Array.Copy(Encoding.ASCII.GetBytes(data), res, data.Length);
            
                return res;
            }
        }
        #endregion
    }    
}
