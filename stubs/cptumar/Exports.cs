// Stand-in for the native crypto provider cptumar.dll: the C entry points that the SDK calls
// (src/CPWrapper/CpTumar.cs), and crypt32's CertGetCertificateContextProperty. Published with
// NativeAOT and placed beside the program as libcptumar.dll.so and libcrypt32.dll.so.
// Every failing call returns FALSE and sets the error that PP_LAST_ERROR returns.
using System.Runtime.InteropServices;
using System.Text;

namespace CpTumarStandIn;

public static unsafe class Exports
{
    private const uint PP_LAST_ERROR = 55;
    private const uint PP_URL_TO_PROF = 64;
    private const uint PP_PROF_TO_URL = 65;
    private const uint HP_HASHVAL = 2;
    private const uint PUBLICKEYBLOB = 6;
    private const uint SIMPLEBLOB = 1;
    private const uint CRYPT_OBJECT_OCSP = 0x10000000;
    private const uint CRYPT_OBJECT_TSP = 0x20000000;

    // ContInfoEx field offsets and sizes (ANSI strings, 1456 bytes in all).
    private static readonly (int Offset, int Size) Name = (0, 128), Dev = (128, 64), User = (192, 128), Pass = (320, 128),
        Param = (448, 260), Cont = (708, 32), Url = (944, 512);
    private const int SerialOffset = 748, SerialSizeOffset = 812, ContInfoExSize = 1456;

    private static int Fail(Exception e)
    {
        // Malformed input that BouncyCastle could not read counts as bad data.
        Provider.LastError = e is ProviderException pe ? pe.Code
            : e is ArgumentException or IOException or InvalidCastException or FormatException or InvalidOperationException ? Errors.BadData
            : Errors.Fail;
        return 0;
    }

    private static int Ok() => 1;

    /// <summary>Writes data to the caller's buffer, or only its size when the buffer is null.</summary>
    private static void Output(byte* pbData, uint* pdwDataLen, ReadOnlySpan<byte> data)
    {
        uint available = *pdwDataLen;
        *pdwDataLen = (uint)data.Length;
        if (pbData == null)
            return;
        if (available < data.Length)
            throw new ProviderException(Errors.MoreData);
        data.CopyTo(new Span<byte>(pbData, data.Length));
    }

    private static byte[] Input(byte* pbData, uint length) => pbData == null ? Array.Empty<byte>() : new ReadOnlySpan<byte>(pbData, (int)length).ToArray();

    private static string ReadString(byte* block, (int Offset, int Size) field)
    {
        var span = new ReadOnlySpan<byte>(block + field.Offset, field.Size);
        int end = span.IndexOf((byte)0);
        return Encoding.ASCII.GetString(end < 0 ? span : span[..end]);
    }

    private static void WriteString(byte* block, (int Offset, int Size) field, string value)
    {
        var span = new Span<byte>(block + field.Offset, field.Size);
        span.Clear();
        Encoding.ASCII.GetBytes(value.Length >= field.Size ? value[..(field.Size - 1)] : value, span);
    }

    /// <summary>Total length of the DER object at the pointer, read from its header.</summary>
    private static int DerLength(byte* p)
    {
        int first = p[1];
        if (first < 0x80)
            return 2 + first;
        int count = first & 0x7F, length = 0;
        for (int i = 0; i < count; i++)
            length = (length << 8) | p[2 + i];
        return 2 + count + length;
    }

    [UnmanagedCallersOnly(EntryPoint = "CPAcquireContext")]
    public static int CPAcquireContext(nint* phProv, byte* pszContainer, uint dwFlags, nint pPersonalityID)
    {
        try
        {
            *phProv = 0;
            *phProv = Provider.AcquireContext(pszContainer == null ? null : Marshal.PtrToStringAnsi((nint)pszContainer), dwFlags);
            return Ok();
        }
        catch (Exception e) { return Fail(e); }
    }

    [UnmanagedCallersOnly(EntryPoint = "CPReleaseContext")]
    public static int CPReleaseContext(nint hProv, uint dwFlags)
    {
        try { return Provider.Release(hProv) ? Ok() : 0; }
        catch (Exception e) { return Fail(e); }
    }

    [UnmanagedCallersOnly(EntryPoint = "CPGetProvParam")]
    public static int CPGetProvParam(nint hProv, uint dwParam, byte* pbData, uint* pdwDataLen, uint dwFlags)
    {
        try
        {
            switch (dwParam)
            {
                case PP_LAST_ERROR:
                    Output(pbData, pdwDataLen, BitConverter.GetBytes(Provider.LastError));
                    return Ok();
                case PP_URL_TO_PROF:
                {
                    Provider.Get<Context>(hProv);
                    if (pbData == null || *pdwDataLen < ContInfoExSize)
                        throw new ProviderException(Errors.MoreData);
                    var profile = Provider.ParseProfile(ReadString(pbData, Url));
                    WriteString(pbData, Name, profile.Name);
                    WriteString(pbData, Dev, "file");
                    WriteString(pbData, User, profile.Name);
                    WriteString(pbData, Pass, profile.Pass);
                    WriteString(pbData, Param, profile.Dir);
                    WriteString(pbData, Cont, profile.Ext);
                    byte[] serial = profile.Serial ?? Array.Empty<byte>();
                    new Span<byte>(pbData + SerialOffset, 64).Clear();
                    serial.CopyTo(new Span<byte>(pbData + SerialOffset, 64));
                    *(int*)(pbData + SerialSizeOffset) = serial.Length;
                    return Ok();
                }
                case PP_PROF_TO_URL:
                {
                    Provider.Get<Context>(hProv);
                    if (pbData == null || *pdwDataLen < ContInfoExSize)
                        throw new ProviderException(Errors.MoreData);
                    if (ReadString(pbData, Dev) != "file")
                        throw new ProviderException(Errors.BadKeysetParam);
                    int serialSize = Math.Clamp(*(int*)(pbData + SerialSizeOffset), 0, 64);
                    var profile = new Provider.Profile(ReadString(pbData, Param), ReadString(pbData, User), ReadString(pbData, Cont),
                        ReadString(pbData, Pass), new ReadOnlySpan<byte>(pbData + SerialOffset, serialSize).ToArray());
                    WriteString(pbData, Url, Provider.BuildUrl(profile));
                    return Ok();
                }
                default:
                    throw new ProviderException(Errors.BadType);
            }
        }
        catch (Exception e) { return Fail(e); }
    }

    [UnmanagedCallersOnly(EntryPoint = "CPGetUserKey")]
    public static int CPGetUserKey(nint hProv, uint dwKeySpec, nint* phUserKey)
    {
        try
        {
            *phUserKey = 0;
            *phUserKey = Provider.Add(Provider.UserKey(hProv, dwKeySpec));
            return Ok();
        }
        catch (Exception e) { return Fail(e); }
    }

    [UnmanagedCallersOnly(EntryPoint = "CPDestroyKey")]
    public static int CPDestroyKey(nint hProv, nint hKey)
    {
        try { return Provider.Release(hKey) ? Ok() : 0; }
        catch (Exception e) { return Fail(e); }
    }

    [UnmanagedCallersOnly(EntryPoint = "CPGetKeyParam")]
    public static int CPGetKeyParam(nint hProv, nint hKey, uint dwParam, byte* pbData, uint* pdwDataLen, uint dwFlags)
    {
        try
        {
            object item = Provider.Get<object>(hKey);
            byte[] value = (item, dwParam) switch
            {
                (KeyObject key, 7) => BitConverter.GetBytes(key.AlgId),
                (KeyObject key, 15) => Provider.RawPublicKey(key),
                (KeyObject key, 26) => (key.Certificate ?? throw new ProviderException(Errors.NoKey)).GetEncoded(),
                (KeyObject key, 68) => (key.CaCertificate ?? throw new ProviderException(Errors.NoKey)).GetEncoded(),
                (KeyObject key, 52) => (key.Certificate ?? throw new ProviderException(Errors.NoKey)).SerialNumber.ToByteArray(),
                (OcspObject ocsp, 123) => BitConverter.GetBytes(ocsp.First.GetCertStatus() switch
                {
                    null => 0,
                    Org.BouncyCastle.Ocsp.RevokedStatus => 1,
                    _ => 2,
                }),
                (OcspObject ocsp, 124) => Encoding.ASCII.GetBytes(Revoked(ocsp).RevocationTime.ToUniversalTime().ToString("yyyyMMddHHmmss'Z'")),
                (OcspObject ocsp, 125) => BitConverter.GetBytes(Revoked(ocsp).HasRevocationReason ? Revoked(ocsp).RevocationReason : 0),
                (OcspObject ocsp, 26) => (Provider.OcspSigner(ocsp.Response) ?? throw new ProviderException(Errors.NoKey)).GetEncoded(),
                _ => throw new ProviderException(Errors.BadType),
            };
            Output(pbData, pdwDataLen, value);
            return Ok();
        }
        catch (Exception e) { return Fail(e); }
    }

    private static Org.BouncyCastle.Ocsp.RevokedStatus Revoked(OcspObject ocsp)
        => ocsp.First.GetCertStatus() as Org.BouncyCastle.Ocsp.RevokedStatus ?? throw new ProviderException(Errors.BadType);

    [UnmanagedCallersOnly(EntryPoint = "CPExportKey")]
    public static int CPExportKey(nint hProv, nint hKey, nint hExpKey, uint dwBlobType, uint dwFlags, byte* pbData, uint* pdwDataLen)
    {
        try
        {
            byte[] blob;
            if (dwBlobType == PUBLICKEYBLOB)
            {
                blob = Provider.Get<KeyObject>(hKey).PublicInfo.GetDerEncoded();
            }
            else if (dwBlobType == SIMPLEBLOB)
            {
                SessionKey session = Provider.Get<SessionKey>(hKey);
                KeyObject recipient = Provider.Get<KeyObject>(hExpKey);
                if (!session.Exported.TryGetValue(hExpKey, out blob))
                    session.Exported[hExpKey] = blob = Provider.WrapSessionKey(session, recipient);
            }
            else
            {
                throw new ProviderException(Errors.BadType);
            }
            Output(pbData, pdwDataLen, blob);
            return Ok();
        }
        catch (Exception e) { return Fail(e); }
    }

    [UnmanagedCallersOnly(EntryPoint = "CPImportKey")]
    public static int CPImportKey(nint hProv, byte* pbData, uint dwDataLen, nint hImpKey, uint dwFlags, nint* phKey)
    {
        try
        {
            *phKey = 0;
            Provider.Get<Context>(hProv);
            byte[] data = Input(pbData, dwDataLen);
            object item = dwFlags == 69 ? Provider.ImportRawPublicKey(data)
                : hImpKey != 0 ? Provider.UnwrapSessionKey(data, Provider.Get<KeyObject>(hImpKey))
                : Provider.ImportObject(data);
            *phKey = Provider.Add(item);
            return Ok();
        }
        catch (Exception e) { return Fail(e); }
    }

    [UnmanagedCallersOnly(EntryPoint = "CPGenKey")]
    public static int CPGenKey(nint hProv, uint AlgId, uint dwFlags, nint* phKey)
    {
        try
        {
            *phKey = 0;
            Provider.Get<Context>(hProv);
            if (AlgId != 0x681F)
                throw new ProviderException(Errors.BadAlgId);
            *phKey = Provider.Add(Provider.GenerateSessionKey());
            return Ok();
        }
        catch (Exception e) { return Fail(e); }
    }

    [UnmanagedCallersOnly(EntryPoint = "CPEncrypt")]
    public static int CPEncrypt(nint hProv, nint hKey, nint hHash, int Final, uint dwFlags, byte* pbData, uint* pdwDataLen, uint* dwBufLen)
    {
        try
        {
            Provider.Gamma(Provider.Get<SessionKey>(hKey), new Span<byte>(pbData, (int)*pdwDataLen));
            return Ok();
        }
        catch (Exception e) { return Fail(e); }
    }

    [UnmanagedCallersOnly(EntryPoint = "CPDecrypt")]
    public static int CPDecrypt(nint hProv, nint hKey, nint hHash, int Final, uint dwFlags, byte* pbData, uint* pdwDataLen)
    {
        try
        {
            Provider.Gamma(Provider.Get<SessionKey>(hKey), new Span<byte>(pbData, (int)*pdwDataLen));
            return Ok();
        }
        catch (Exception e) { return Fail(e); }
    }

    [UnmanagedCallersOnly(EntryPoint = "CPCreateHash")]
    public static int CPCreateHash(nint hProv, uint AlgId, uint hKey, uint dwFlags, nint* phHash)
    {
        try
        {
            *phHash = 0;
            Provider.Get<Context>(hProv);
            *phHash = Provider.Add(new HashObject { AlgId = AlgId, Digest = Provider.NewDigest(AlgId).Digest });
            return Ok();
        }
        catch (Exception e) { return Fail(e); }
    }

    [UnmanagedCallersOnly(EntryPoint = "CPDestroyHash")]
    public static int CPDestroyHash(nint hProv, nint hHash)
    {
        try { return Provider.Release(hHash) ? Ok() : 0; }
        catch (Exception e) { return Fail(e); }
    }

    [UnmanagedCallersOnly(EntryPoint = "CPHashData")]
    public static int CPHashData(nint hProv, nint hHash, byte* pbData, uint dwDataLen, uint dwFlags)
    {
        try
        {
            HashObject hash = Provider.Get<HashObject>(hHash);
            if (hash.Value != null)
                throw new ProviderException(Errors.BadHash);
            hash.Digest.BlockUpdate(new ReadOnlySpan<byte>(pbData, (int)dwDataLen));
            return Ok();
        }
        catch (Exception e) { return Fail(e); }
    }

    /// <summary>
    /// The call carries no length: the hash value has the digest's size, the policy is read as an
    /// ASCII OID, the certificate request flag is four bytes and a response is one DER object.
    /// </summary>
    [UnmanagedCallersOnly(EntryPoint = "CPSetHashParam")]
    public static int CPSetHashParam(nint hProv, nint hHash, uint dwParam, byte* pbData, uint dwFlags)
    {
        try
        {
            HashObject hash = Provider.Get<HashObject>(hHash);
            if (pbData == null)
                throw new ProviderException(Errors.BadData);
            switch (dwParam)
            {
                case HP_HASHVAL:
                    hash.Value = Input(pbData, (uint)hash.Digest.GetDigestSize());
                    break;
                case 40:
                    int length = 0;
                    while (length < 128 && (char.IsAsciiDigit((char)pbData[length]) || pbData[length] == '.'))
                        length++;
                    hash.Policy = Encoding.ASCII.GetString(pbData, length);
                    break;
                case 41:
                    hash.CertReq = *(int*)pbData != 0;
                    break;
                case 45:
                    (hash.Status, hash.Token) = Provider.ReadTimeStamp(Input(pbData, (uint)DerLength(pbData)));
                    break;
                default:
                    throw new ProviderException(Errors.BadType);
            }
            return Ok();
        }
        catch (Exception e) { return Fail(e); }
    }

    [UnmanagedCallersOnly(EntryPoint = "CPGetHashParam")]
    public static int CPGetHashParam(nint hProv, nint hHash, uint dwParam, byte* pbData, uint* pdwDataLen, uint dwFlags)
    {
        try
        {
            HashObject hash = Provider.Get<HashObject>(hHash);
            byte[] value = dwParam switch
            {
                HP_HASHVAL => Provider.HashValue(hash),
                42 => Provider.TimeStampRequest(hash),
                _ => Provider.TimeStampField(hash, dwParam),
            };
            Output(pbData, pdwDataLen, value);
            return Ok();
        }
        catch (Exception e) { return Fail(e); }
    }

    [UnmanagedCallersOnly(EntryPoint = "CPSignHash")]
    public static int CPSignHash(nint hProv, nint hHash, uint dwKeySpec, char* sDescription, uint dwFlags, byte* pbData, uint* pdwDataLen)
    {
        try
        {
            KeyObject key = Provider.UserKey(hProv, dwKeySpec);
            HashObject hash = Provider.Get<HashObject>(hHash);
            if (pbData == null)
            {
                *pdwDataLen = (uint)Provider.SignatureSize(key);
                return Ok();
            }
            Output(pbData, pdwDataLen, Provider.Sign(key, hash));
            return Ok();
        }
        catch (Exception e) { return Fail(e); }
    }

    [UnmanagedCallersOnly(EntryPoint = "CPVerifySignature")]
    public static int CPVerifySignature(nint hProv, nint hHash, byte* pbSignature, uint dwSigLen, nint hPubKey, char* sDescription, uint dwFlags)
    {
        try
        {
            byte[] signature = Input(pbSignature, dwSigLen);
            KeyObject key = hPubKey == 0 ? null : Provider.Get<KeyObject>(hPubKey);
            bool valid = hHash != 0 ? Provider.Verify(key ?? throw new ProviderException(Errors.NoKey), Provider.Get<HashObject>(hHash), signature)
                : (dwFlags & CRYPT_OBJECT_OCSP) != 0 ? Provider.VerifyOcsp(signature, key)
                : (dwFlags & CRYPT_OBJECT_TSP) != 0 ? Provider.VerifyTimeStamp(signature, key)
                : throw new ProviderException(Errors.BadFlags);
            return valid ? Ok() : throw new ProviderException(Errors.BadSignature);
        }
        catch (Exception e) { return Fail(e); }
    }

    [DllImport("libcrypto.so.3")]
    private static extern int i2d_X509(nint x509, byte** output);

    /// <summary>
    /// crypt32's call for CERT_KEY_PROV_INFO_PROP_ID: a CRYPT_KEY_PROV_INFO naming the container
    /// that holds the certificate's key. The certificate handle is the platform's (OpenSSL) X509.
    /// </summary>
    [UnmanagedCallersOnly(EntryPoint = "CertGetCertificateContextProperty")]
    public static int CertGetCertificateContextProperty(nint pCertContext, uint dwPropId, byte* pvData, uint* pdwDataLen)
    {
        try
        {
            // Only property 2 (CERT_KEY_PROV_INFO_PROP_ID) is answered, and every other id fails
            // as a bad type. crypt32 serves any property stored on the context and reports an
            // absent one as not found. Failures here set the provider's PP_LAST_ERROR value, not
            // the thread error that crypt32 sets.
            if (dwPropId != 2 || pCertContext == 0)
                throw new ProviderException(Errors.BadType);
            int length = i2d_X509(pCertContext, null);
            byte[] der = new byte[length];
            fixed (byte* p = der)
            {
                byte* cursor = p;
                i2d_X509(pCertContext, &cursor);
            }
            var (container, spec) = Provider.FindInStore(der) ?? throw new ProviderException(Errors.NoKey);

            const int StructSize = 48;
            byte[] name = Encoding.Unicode.GetBytes(container + "\0");
            uint available = *pdwDataLen;
            *pdwDataLen = (uint)(StructSize + name.Length);
            if (pvData == null)
                return Ok();
            if (available < *pdwDataLen)
                throw new ProviderException(Errors.MoreData);
            // Only the container name pointer and dwKeySpec are filled in, and the provider name,
            // type, flags and parameters stay zero. crypt32 returns the values stored with the
            // certificate.
            new Span<byte>(pvData, StructSize).Clear();
            name.CopyTo(new Span<byte>(pvData + StructSize, name.Length));
            *(nint*)pvData = (nint)(pvData + StructSize);
            *(uint*)(pvData + 40) = spec;
            return Ok();
        }
        catch (Exception e) { return Fail(e); }
    }
}
