// Stand-in for the native crypto provider cptumar.dll: the provider's objects (contexts, keys,
// hashes) and their operations, done with BouncyCastle. Exports.cs exposes them as the
// provider's C entry points.
//
// Containers are PKCS#12 files (.p12, .pfx or .bin) opened with their password. A key is
// AT_SIGNATURE when its certificate allows signing and AT_KEYEXCHANGE when it allows key
// agreement or encipherment.
//
// Profiles: "file://<dir>/<name>.<ext>?pass=<password>&sn=<hex serial>" (pass and sn optional,
// values percent-encoded), or a plain file path. sn selects the key whose certificate has that
// serial.
//
// Formats: PUBLICKEYBLOB is a SubjectPublicKeyInfo. KP_Y is a 16-byte header (the algorithm id at
// bytes 4..7), the DER of the key's algorithm parameters, then the key (the GOST point, or the
// RSAPublicKey DER). The session-key blob is SEQUENCE { ephemeral SubjectPublicKeyInfo, UKM,
// key and IV encrypted with GOST 28147-89 under the VKO agreement of the two keys, MAC }.
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.X509;

namespace CpTumarStandIn;

internal sealed class ProviderException(int code) : Exception("provider error " + code)
{
    public int Code { get; } = code;
}

internal static class Errors
{
    public const int BadUid = unchecked((int)0x80090001);
    public const int BadHash = unchecked((int)0x80090002);
    public const int BadKey = unchecked((int)0x80090003);
    public const int BadData = unchecked((int)0x80090005);
    public const int BadSignature = unchecked((int)0x80090006);
    public const int BadAlgId = unchecked((int)0x80090008);
    public const int BadFlags = unchecked((int)0x80090009);
    public const int BadType = unchecked((int)0x8009000A);
    public const int NoKey = unchecked((int)0x8009000D);
    public const int BadKeyset = unchecked((int)0x80090016);
    public const int BadKeysetParam = unchecked((int)0x8009001F);
    public const int Fail = unchecked((int)0x80090020);
    public const int WrongPin = unchecked((int)0x8010006B);
    public const int MoreData = 234;
}

internal sealed class Context
{
    public List<KeyObject> Keys = new();
}

/// <summary>A key: a container's key pair, or an imported public key.</summary>
internal sealed class KeyObject
{
    public AsymmetricKeyParameter Private;
    public AsymmetricKeyParameter Public;
    public SubjectPublicKeyInfo PublicInfo;
    public X509Certificate Certificate;
    public X509Certificate CaCertificate;
    public uint Spec;
    public int AlgId;
}

internal sealed class OcspObject
{
    public BasicOcspResp Response;
    public SingleResp First;
}

internal sealed class SessionKey
{
    public byte[] Key;
    public byte[] Iv;
    public readonly Dictionary<nint, byte[]> Exported = new();
}

internal sealed class HashObject
{
    public uint AlgId;
    public IDigest Digest;
    public byte[] Value;
    public string Policy;
    public bool CertReq;
    public int Status;
    public TimeStampToken Token;
}

internal static class Provider
{
    public const uint VerifyContext = 0xF0000000;
    public const uint AtKeyExchange = 1;
    public const uint AtSignature = 2;

    private static readonly object Sync = new();
    private static readonly Dictionary<nint, object> Handles = new();
    private static long nextHandle = 0x100;
    private static readonly SecureRandom Random = new();
    public static int LastError;

    public static nint Add(object item)
    {
        lock (Sync)
        {
            nint handle = (nint)(++nextHandle);
            Handles[handle] = item;
            return handle;
        }
    }

    public static T Get<T>(nint handle) where T : class
    {
        lock (Sync)
        {
            return Handles.TryGetValue(handle, out object item) && item is T found ? found : throw new ProviderException(Errors.BadUid);
        }
    }

    public static bool Release(nint handle)
    {
        lock (Sync)
        {
            return Handles.Remove(handle) ? true : throw new ProviderException(Errors.BadUid);
        }
    }

    // ---- Profiles and containers ----

    public sealed record Profile(string Dir, string Name, string Ext, string Pass, byte[] Serial);

    public static Profile ParseProfile(string text)
    {
        if (string.IsNullOrEmpty(text))
            throw new ProviderException(Errors.BadKeysetParam);
        string path = text, query = "";
        if (text.StartsWith("file://", StringComparison.Ordinal))
        {
            int q = text.IndexOf('?');
            path = Uri.UnescapeDataString(q < 0 ? text[7..] : text[7..q]);
            query = q < 0 ? "" : text[(q + 1)..];
        }
        else if (text.Contains("://"))
        {
            throw new ProviderException(Errors.BadKeysetParam);
        }
        string ext = Path.GetExtension(path).TrimStart('.');
        if (ext != "p12" && ext != "pfx" && ext != "bin")
            throw new ProviderException(Errors.BadKeysetParam);
        string pass = QueryValue(query, "pass") ?? "";
        string serial = QueryValue(query, "sn");
        string full = Path.GetFullPath(path);
        return new Profile(Path.GetDirectoryName(full), Path.GetFileNameWithoutExtension(full), ext, pass, serial == null ? null : Hex.Decode(serial));
    }

    private static string QueryValue(string query, string name)
    {
        foreach (string part in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] pair = part.Split('=', 2);
            if (pair[0] == name)
                return pair.Length > 1 ? Uri.UnescapeDataString(pair[1]) : "";
        }
        return null;
    }

    public static string BuildUrl(Profile profile)
    {
        if (string.IsNullOrEmpty(profile.Name) || string.IsNullOrEmpty(profile.Ext) || string.IsNullOrEmpty(profile.Dir))
            throw new ProviderException(Errors.BadKeysetParam);
        string path = string.Join("/", Path.Combine(profile.Dir, profile.Name + "." + profile.Ext).Split('/').Select(Uri.EscapeDataString));
        var query = new List<string>();
        if (!string.IsNullOrEmpty(profile.Pass)) query.Add("pass=" + Uri.EscapeDataString(profile.Pass));
        if (profile.Serial != null && profile.Serial.Length > 0) query.Add("sn=" + Hex.ToHexString(profile.Serial));
        return "file://" + path + (query.Count > 0 ? "?" + string.Join("&", query) : "");
    }

    /// <summary>Opens a container: its keys, each in the specs its certificate allows.</summary>
    public static List<KeyObject> OpenContainer(string file, string password)
    {
        if (!File.Exists(file))
            throw new ProviderException(Errors.BadKeyset);
        var store = new Pkcs12StoreBuilder().Build();
        try
        {
            using var stream = File.OpenRead(file);
            store.Load(stream, password.ToCharArray());
        }
        catch (Exception)
        {
            throw new ProviderException(Errors.WrongPin);
        }
        var keys = new List<KeyObject>();
        foreach (string alias in store.Aliases)
        {
            if (!store.IsKeyEntry(alias))
                continue;
            X509CertificateEntry[] chain = store.GetCertificateChain(alias);
            X509Certificate cert = chain[0].Certificate;
            bool[] usage = cert.GetKeyUsage();
            foreach (uint spec in new[] { AtSignature, AtKeyExchange })
            {
                bool allowed = usage == null || (spec == AtSignature ? usage[0] || usage[1] : usage[2] || usage[4]);
                if (!allowed)
                    continue;
                keys.Add(new KeyObject
                {
                    Private = store.GetKey(alias).Key,
                    Public = cert.GetPublicKey(),
                    PublicInfo = cert.CertificateStructure.SubjectPublicKeyInfo,
                    Certificate = cert,
                    CaCertificate = chain.Length > 1 ? chain[1].Certificate : null,
                    Spec = spec,
                    AlgId = AlgIdOf(cert.CertificateStructure.SubjectPublicKeyInfo, cert.GetPublicKey(), spec),
                });
            }
        }
        return keys;
    }

    public static nint AcquireContext(string container, uint flags)
    {
        if ((flags & VerifyContext) == VerifyContext)
            return Add(new Context());
        Profile profile = ParseProfile(container);
        var keys = OpenContainer(Path.Combine(profile.Dir, profile.Name + "." + profile.Ext), profile.Pass);
        if (profile.Serial != null)
            keys = keys.Where(k => Arrays.AreEqual(k.Certificate.SerialNumber.ToByteArray(), profile.Serial)).ToList();
        return Add(new Context { Keys = keys });
    }

    /// <summary>The context's first key of the spec.</summary>
    public static KeyObject UserKey(nint hProv, uint spec)
        => Get<Context>(hProv).Keys.FirstOrDefault(k => k.Spec == spec) ?? throw new ProviderException(Errors.NoKey);

    /// <summary>
    /// The container and key spec that hold the certificate's key, among the containers of the
    /// store folder named by the CPTUMAR_STORE setting ("file://&lt;dir&gt;?pass=&lt;password&gt;").
    /// </summary>
    public static (string Container, uint Spec)? FindInStore(byte[] certificate)
    {
        // Read from the process environment itself: the host may have set it after this
        // library's runtime started.
        string setting = System.Runtime.InteropServices.Marshal.PtrToStringUTF8(getenv("CPTUMAR_STORE"));
        if (string.IsNullOrEmpty(setting) || !setting.StartsWith("file://", StringComparison.Ordinal))
            return null;
        int q = setting.IndexOf('?');
        string dir = Uri.UnescapeDataString(q < 0 ? setting[7..] : setting[7..q]);
        string pass = q < 0 ? "" : QueryValue(setting[(q + 1)..], "pass") ?? "";
        if (!Directory.Exists(dir))
            return null;
        foreach (string file in Directory.GetFiles(dir).Where(f => f.EndsWith(".p12") || f.EndsWith(".pfx") || f.EndsWith(".bin")).Order())
        {
            List<KeyObject> keys;
            try { keys = OpenContainer(file, pass); }
            catch (ProviderException) { continue; }
            KeyObject key = keys.FirstOrDefault(k => Arrays.AreEqual(k.Certificate.GetEncoded(), certificate));
            if (key != null)
            {
                var profile = ParseProfile(file) with { Pass = pass, Serial = key.Certificate.SerialNumber.ToByteArray() };
                return (BuildUrl(profile), key.Spec);
            }
        }
        return null;
    }

    [System.Runtime.InteropServices.DllImport("libc")]
    private static extern nint getenv([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPUTF8Str)] string name);

    // ---- Algorithms ----

    private static readonly (string Oid, int Sign, int Exchange)[] GostIds =
    {
        ("1.2.643.7.1.1.1.1", 10826, 41045),
        ("1.2.643.7.1.1.1.2", 10828, 41035),
        ("1.2.643.2.2.19", 43578, 41029),
    };

    private static readonly (int Bits, int Sign, int Exchange)[] RsaIds =
    {
        (1024, 42064, 41040), (1536, 42065, 41041), (2048, 42066, 41042),
    };

    private const string RsaOid = "1.2.840.113549.1.1.1";

    public static int AlgIdOf(SubjectPublicKeyInfo info, AsymmetricKeyParameter key, uint spec)
    {
        string oid = info.Algorithm.Algorithm.Id;
        foreach (var gost in GostIds)
        {
            if (gost.Oid == oid)
                return spec == AtKeyExchange ? gost.Exchange : gost.Sign;
        }
        if (oid == RsaOid && key is RsaKeyParameters rsa)
        {
            var ids = RsaIds.FirstOrDefault(r => rsa.Modulus.BitLength <= r.Bits, RsaIds[^1]);
            return spec == AtKeyExchange ? ids.Exchange : ids.Sign;
        }
        throw new ProviderException(Errors.BadAlgId);
    }

    private static string KeyOidOf(int algId)
    {
        foreach (var gost in GostIds)
        {
            if (gost.Sign == algId || gost.Exchange == algId)
                return gost.Oid;
        }
        return RsaIds.Any(r => r.Sign == algId || r.Exchange == algId) ? RsaOid : throw new ProviderException(Errors.BadAlgId);
    }

    /// <summary>Digest and its OID for each provider hash id.</summary>
    public static (IDigest Digest, string Oid) NewDigest(uint algId) => algId switch
    {
        0x801D => (new Gost3411Digest(), "1.2.643.2.2.9"),
        0x8022 => (new Gost3411_2012_256Digest(), "1.2.643.7.1.1.2.2"),
        0x8023 => (new Gost3411_2012_512Digest(), "1.2.643.7.1.1.2.3"),
        0x8004 => (new Sha1Digest(), "1.3.14.3.2.26"),
        0x800C => (new Sha256Digest(), "2.16.840.1.101.3.4.2.1"),
        _ => throw new ProviderException(Errors.BadAlgId),
    };

    // ---- Keys ----

    public static KeyObject PublicKeyOf(SubjectPublicKeyInfo info, X509Certificate cert)
    {
        AsymmetricKeyParameter key = PublicKeyFactory.CreateKey(info);
        bool[] usage = cert?.GetKeyUsage();
        uint spec = usage != null && !usage[0] && !usage[1] ? AtKeyExchange : AtSignature;
        return new KeyObject { Public = key, PublicInfo = info, Certificate = cert, Spec = spec, AlgId = AlgIdOf(info, key, spec) };
    }

    /// <summary>KP_Y: header with the algorithm id, DER algorithm parameters, the key.</summary>
    public static byte[] RawPublicKey(KeyObject key)
    {
        byte[] header = { 0x06, 0x20, 0x00, 0x00, 0, 0, 0, 0, 0x00, 0x45, 0x43, 0x33, 0, 0, 0, 0 };
        BitConverter.TryWriteBytes(header.AsSpan(4), key.AlgId);
        BitConverter.TryWriteBytes(header.AsSpan(12), key.PublicInfo.PublicKey.GetOctets().Length * 8);
        Asn1Encodable parameters = key.PublicInfo.Algorithm.Parameters ?? DerNull.Instance;
        byte[] point = key.PublicInfo.Algorithm.Algorithm.Id == RsaOid
            ? key.PublicInfo.PublicKey.GetOctets()
            : Asn1OctetString.GetInstance(key.PublicInfo.PublicKey.GetOctets()).GetOctets();
        return Arrays.ConcatenateAll(header, parameters.GetDerEncoded(), point);
    }

    public static KeyObject ImportRawPublicKey(byte[] blob)
    {
        int algId = BitConverter.ToInt32(blob, 4);
        var input = new Asn1InputStream(blob.AsSpan(16).ToArray());
        Asn1Object parameters = input.ReadObject();
        int offset = 16 + parameters.GetDerEncoded().Length;
        string oid = KeyOidOf(algId);
        byte[] point = blob[offset..];
        var info = new SubjectPublicKeyInfo(new AlgorithmIdentifier(new DerObjectIdentifier(oid), parameters),
            oid == RsaOid ? point : new DerOctetString(point).GetEncoded());
        KeyObject key = PublicKeyOf(info, null);
        key.AlgId = algId;
        return key;
    }

    /// <summary>
    /// CPImportKey with flags 0: a certificate, an OCSPResponse, a SubjectPublicKeyInfo or an
    /// RSAPublicKey.
    /// </summary>
    public static object ImportObject(byte[] data)
    {
        Asn1Sequence seq = Asn1Sequence.GetInstance(data);
        if (seq[0] is DerEnumerated)
        {
            var basic = (BasicOcspResp)new OcspResp(data).GetResponseObject() ?? throw new ProviderException(Errors.BadData);
            return new OcspObject { Response = basic, First = basic.Responses[0] };
        }
        if (seq.Count == 3 && seq[2] is DerBitString)
        {
            var cert = new X509Certificate(data);
            return PublicKeyOf(cert.CertificateStructure.SubjectPublicKeyInfo, cert);
        }
        if (seq.Count == 2 && seq[1] is DerBitString)
            return PublicKeyOf(SubjectPublicKeyInfo.GetInstance(seq), null);
        if (seq.Count == 2 && seq[0] is DerInteger && seq[1] is DerInteger)
            return PublicKeyOf(new SubjectPublicKeyInfo(new AlgorithmIdentifier(new DerObjectIdentifier(RsaOid), DerNull.Instance), data), null);
        throw new ProviderException(Errors.BadType);
    }

    // ---- Session keys ----

    public static SessionKey GenerateSessionKey()
    {
        return new SessionKey { Key = SecureRandom.GetNextBytes(Random, 32), Iv = SecureRandom.GetNextBytes(Random, 8) };
    }

    private static byte[] AgreedKey(AsymmetricKeyParameter privateKey, AsymmetricKeyParameter publicKey, byte[] ukm)
    {
        var agreement = new ECVkoAgreement(new Gost3411_2012_256Digest());
        agreement.Init(new ParametersWithUkm(privateKey, ukm));
        byte[] kek = new byte[agreement.AgreementSize];
        agreement.CalculateAgreement(publicKey, kek, 0);
        return kek;
    }

    private static byte[] Mac(byte[] kek, byte[] ukm, byte[] data)
    {
        var mac = new Gost28147Mac();
        mac.Init(new ParametersWithIV(new KeyParameter(kek), ukm));
        mac.BlockUpdate(data, 0, data.Length);
        byte[] result = new byte[mac.GetMacSize()];
        mac.DoFinal(result, 0);
        return result;
    }

    private static byte[] Ecb(bool encrypt, byte[] kek, byte[] data)
    {
        var engine = new Gost28147Engine();
        engine.Init(encrypt, new KeyParameter(kek));
        byte[] output = new byte[data.Length];
        for (int i = 0; i < data.Length; i += 8)
            engine.ProcessBlock(data, i, output, i);
        return output;
    }

    public static byte[] WrapSessionKey(SessionKey session, KeyObject recipient)
    {
        if (recipient.Public is not ECPublicKeyParameters recipientKey)
            throw new ProviderException(Errors.BadKey);
        var generator = new ECKeyPairGenerator("ECGOST3410");
        generator.Init(new ECKeyGenerationParameters(recipientKey.Parameters, Random));
        var ephemeral = generator.GenerateKeyPair();
        byte[] ukm = SecureRandom.GetNextBytes(Random, 8);
        byte[] kek = AgreedKey(ephemeral.Private, recipientKey, ukm);
        byte[] secret = Arrays.Concatenate(session.Key, session.Iv);
        return new DerSequence(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(ephemeral.Public), new DerOctetString(ukm), new DerOctetString(Ecb(true, kek, secret)),
            new DerOctetString(Mac(kek, ukm, secret))).GetEncoded();
    }

    public static SessionKey UnwrapSessionKey(byte[] blob, KeyObject recipient)
    {
        if (recipient.Private == null)
            throw new ProviderException(Errors.NoKey);
        Asn1Sequence seq = Asn1Sequence.GetInstance(blob);
        AsymmetricKeyParameter ephemeral = PublicKeyFactory.CreateKey(SubjectPublicKeyInfo.GetInstance(seq[0]));
        byte[] ukm = Asn1OctetString.GetInstance(seq[1]).GetOctets();
        byte[] kek = AgreedKey(recipient.Private, ephemeral, ukm);
        byte[] secret = Ecb(false, kek, Asn1OctetString.GetInstance(seq[2]).GetOctets());
        if (secret.Length != 40 || !Arrays.FixedTimeEquals(Mac(kek, ukm, secret), Asn1OctetString.GetInstance(seq[3]).GetOctets()))
            throw new ProviderException(Errors.BadData);
        return new SessionKey { Key = secret[..32], Iv = secret[32..] };
    }

    /// <summary>GOST 28147-89 in gamma (OFB) mode: in place, same length both ways.</summary>
    public static void Gamma(SessionKey session, Span<byte> data)
    {
        var cipher = new GOfbBlockCipher(new Gost28147Engine());
        cipher.Init(true, new ParametersWithIV(new KeyParameter(session.Key), session.Iv));
        var buffered = new BufferedBlockCipher(cipher);
        byte[] output = buffered.DoFinal(data.ToArray());
        output.CopyTo(data);
    }

    // ---- Signatures ----

    public static int SignatureSize(KeyObject key) => key.Private switch
    {
        ECPrivateKeyParameters ec => 2 * ((ec.Parameters.N.BitLength + 7) / 8),
        RsaKeyParameters rsa => (rsa.Modulus.BitLength + 7) / 8,
        _ => throw new ProviderException(Errors.BadKey),
    };

    public static byte[] Sign(KeyObject key, HashObject hash)
    {
        byte[] value = HashValue(hash);
        if (key.Private is ECPrivateKeyParameters ec && hash.AlgId is 0x801D or 0x8022 or 0x8023)
        {
            var signer = new ECGost3410Signer();
            signer.Init(true, new ParametersWithRandom(ec, Random));
            BigInteger[] rs = signer.GenerateSignature(value);
            int half = SignatureSize(key) / 2;
            byte[] signature = new byte[2 * half];
            BigIntegers.AsUnsignedByteArray(half, rs[1]).CopyTo(signature, 0);
            BigIntegers.AsUnsignedByteArray(half, rs[0]).CopyTo(signature, half);
            return signature;
        }
        if (key.Private is RsaKeyParameters && hash.AlgId is 0x8004 or 0x800C)
        {
            var signer = new RsaDigestSigner(new NullDigest(), new DerObjectIdentifier(NewDigest(hash.AlgId).Oid));
            signer.Init(true, key.Private);
            signer.BlockUpdate(value, 0, value.Length);
            return signer.GenerateSignature();
        }
        throw new ProviderException(key.Private == null ? Errors.NoKey : Errors.BadAlgId);
    }

    public static bool Verify(KeyObject key, HashObject hash, byte[] signature)
    {
        byte[] value = HashValue(hash);
        if (key.Public is ECPublicKeyParameters ec)
        {
            int half = signature.Length / 2;
            var verifier = new ECGost3410Signer();
            verifier.Init(false, ec);
            return verifier.VerifySignature(value, new BigInteger(1, signature, half, half), new BigInteger(1, signature, 0, half));
        }
        if (key.Public is RsaKeyParameters)
        {
            var verifier = new RsaDigestSigner(new NullDigest(), new DerObjectIdentifier(NewDigest(hash.AlgId).Oid));
            verifier.Init(false, key.Public);
            verifier.BlockUpdate(value, 0, value.Length);
            return verifier.VerifySignature(signature);
        }
        throw new ProviderException(Errors.BadKey);
    }

    /// <summary>An OCSPResponse, checked with the key or, when none is given, its signer certificate.</summary>
    public static bool VerifyOcsp(byte[] response, KeyObject key)
    {
        var basic = (BasicOcspResp)new OcspResp(response).GetResponseObject() ?? throw new ProviderException(Errors.BadData);
        AsymmetricKeyParameter publicKey = key?.Public ?? OcspSigner(basic)?.GetPublicKey() ?? throw new ProviderException(Errors.NoKey);
        return basic.Verify(publicKey);
    }

    public static X509Certificate OcspSigner(BasicOcspResp basic)
    {
        var responder = basic.ResponderId.ToAsn1Object();
        return basic.GetCerts().FirstOrDefault(c => responder.Name != null
            ? c.SubjectDN.Equivalent(responder.Name)
            : Arrays.AreEqual(responder.GetKeyHash(), DigestUtilities.CalculateDigest("SHA-1", c.CertificateStructure.SubjectPublicKeyInfo.PublicKey.GetBytes())));
    }

    /// <summary>A time-stamp response or token, checked against the key's certificate or the token's own.</summary>
    public static bool VerifyTimeStamp(byte[] response, KeyObject key)
    {
        var (_, token) = ReadTimeStamp(response);
        if (token == null)
            return false;
        X509Certificate cert = key?.Certificate ?? token.GetCertificates().EnumerateMatches(token.SignerID).FirstOrDefault()
            ?? throw new ProviderException(Errors.NoKey);
        try
        {
            token.Validate(cert);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static (int Status, TimeStampToken Token) ReadTimeStamp(byte[] data)
    {
        Asn1Sequence seq = Asn1Sequence.GetInstance(data);
        if (seq[0] is DerObjectIdentifier)
            return (0, new TimeStampToken(new CmsSignedData(data)));
        var response = new TimeStampResponse(data);
        return (response.Status, response.TimeStampToken);
    }

    // ---- Hashes ----

    public static byte[] HashValue(HashObject hash)
    {
        if (hash.Value == null)
        {
            hash.Value = new byte[hash.Digest.GetDigestSize()];
            hash.Digest.DoFinal(hash.Value, 0);
        }
        return hash.Value;
    }

    /// <summary>The RFC 3161 request over the hashed data, with the policy and certificate request set.</summary>
    public static byte[] TimeStampRequest(HashObject hash)
    {
        var generator = new TimeStampRequestGenerator();
        if (hash.Policy != null)
            generator.SetReqPolicy(new DerObjectIdentifier(hash.Policy));
        generator.SetCertReq(hash.CertReq);
        var nonce = new BigInteger(63, Random);
        return generator.Generate(NewDigest(hash.AlgId).Oid, HashValue(hash), nonce).GetEncoded();
    }

    public static byte[] TimeStampField(HashObject hash, uint param)
    {
        if (param == 46)
            return BitConverter.GetBytes(hash.Status);
        TimeStampToken token = hash.Token ?? throw new ProviderException(Errors.BadData);
        TimeStampTokenInfo info = token.TimeStampInfo;
        return param switch
        {
            33 => token.SignerID.SerialNumber.ToByteArray(),
            47 => info.GetMessageImprintDigest(),
            48 => System.Text.Encoding.ASCII.GetBytes(info.Policy),
            49 => System.Text.Encoding.ASCII.GetBytes(info.TstInfo.GenTime.TimeString),
            50 => info.SerialNumber.ToByteArray(),
            51 => info.Tsa?.Name.ToAsn1Object().GetDerEncoded() ?? Array.Empty<byte>(),
            52 => info.Nonce?.ToByteArray() ?? Array.Empty<byte>(),
            _ => throw new ProviderException(Errors.BadType),
        };
    }
}
