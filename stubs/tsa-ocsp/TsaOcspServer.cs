// Stand-in for the TSA and OCSP servers: an HTTP server on 127.0.0.1 over BouncyCastle. POST an
// RFC 3161 request to /tsa for a time-stamp signed by the demo TSA key; POST an OCSP request to
// /ocsp for a BasicOCSPResponse signed by the demo OCSP key. The OCSP status comes from the demo
// CA: revoked when its CRL lists the serial, good when the CA issued it, else unknown. Both
// answers carry the signer's certificate.
using System.Net;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Tsp;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;

namespace TsaOcsp;

public sealed class TsaOcspServer : IDisposable
{
    private const string Policy = "1.2.3";
    private const string SignatureAlgorithm = "GOST3411-2012-256WITHECGOST3410-2012-256";

    private readonly HttpListener listener = new();
    private readonly (AsymmetricKeyParameter Key, X509Certificate Cert) tsa, ocsp;
    private readonly X509Certificate ca;
    private readonly X509Crl crl;
    private readonly HashSet<BigInteger> issued = new();
    private long serial;

    public string TsaUrl { get; }
    public string OcspUrl { get; }

    /// <param name="pki">Folder of the demo PKI</param>
    /// <param name="password">Password of its containers</param>
    /// <param name="port">Loopback port; 0 takes a free one</param>
    public TsaOcspServer(string pki, string password, int port = 0)
    {
        tsa = Load(Path.Combine(pki, "tsa.p12"), password);
        ocsp = Load(Path.Combine(pki, "ocsp.p12"), password);
        ca = new X509CertificateParser().ReadCertificate(File.ReadAllBytes(Path.Combine(pki, "ca.cer")));
        crl = new X509CrlParser().ReadCrl(File.ReadAllBytes(Path.Combine(pki, "ca.crl")));
        foreach (string file in Directory.GetFiles(pki, "*.cer"))
            issued.Add(new X509CertificateParser().ReadCertificate(File.ReadAllBytes(file)).SerialNumber);
        foreach (string file in Directory.GetFiles(pki, "*.p12"))
        {
            var store = new Pkcs12StoreBuilder().Build();
            using var stream = File.OpenRead(file);
            store.Load(stream, password.ToCharArray());
            foreach (string alias in store.Aliases)
                issued.Add(store.GetCertificate(alias).Certificate.SerialNumber);
        }

        if (port == 0)
        {
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        string prefix = $"http://127.0.0.1:{port}/";
        TsaUrl = prefix + "tsa";
        OcspUrl = prefix + "ocsp";
        listener.Prefixes.Add(prefix);
        listener.Start();
        _ = Task.Run(Serve);
    }

    private static (AsymmetricKeyParameter, X509Certificate) Load(string file, string password)
    {
        var store = new Pkcs12StoreBuilder().Build();
        using var stream = File.OpenRead(file);
        store.Load(stream, password.ToCharArray());
        string alias = store.Aliases.First(store.IsKeyEntry);
        return (store.GetKey(alias).Key, store.GetCertificate(alias).Certificate);
    }

    private async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) { return; }
            try
            {
                using var body = new MemoryStream();
                await context.Request.InputStream.CopyToAsync(body);
                (byte[] answer, string type) = context.Request.Url.AbsolutePath switch
                {
                    "/tsa" => (TimeStamp(body.ToArray()), "application/timestamp-reply"),
                    "/ocsp" => (Ocsp(body.ToArray()), "application/ocsp-response"),
                    _ => throw new FileNotFoundException(),
                };
                context.Response.ContentType = type;
                await context.Response.OutputStream.WriteAsync(answer);
            }
            catch (Exception)
            {
                // Any failure, an unknown path included, ends as a bare HTTP 400 with no body. RFC
                // 6960 instead has an OCSP responder answer a malformed request with a
                // malformedRequest OCSPResponse.
                context.Response.StatusCode = 400;
            }
            context.Response.Close();
        }
    }

    private byte[] TimeStamp(byte[] body)
    {
        // Asked for or not, the TSA certificate goes into the token.
        TimeStampReq asked = TimeStampReq.GetInstance(body);
        var request = new TimeStampRequest(new TimeStampReq(asked.MessageImprint, asked.ReqPolicy, asked.Nonce, DerBoolean.True, asked.Extensions));
        var generator = new TimeStampTokenGenerator(tsa.Key, tsa.Cert, "1.2.643.7.1.1.2.2", Policy);
        generator.SetCertificates(CollectionUtilities.CreateStore(new[] { tsa.Cert }));
        generator.SetTsa(new GeneralName(tsa.Cert.SubjectDN));
        var responder = new TimeStampResponseGenerator(generator, TspAlgorithms.Allowed);
        return responder.Generate(request, BigInteger.ValueOf(Interlocked.Increment(ref serial)), DateTime.UtcNow).GetEncoded();
    }

    private byte[] Ocsp(byte[] body)
    {
        var generator = new BasicOcspRespGenerator(new RespID(ocsp.Cert.SubjectDN));
        // Request extensions such as a nonce are read past and never echoed back.
        foreach (Req request in new OcspReq(body).GetRequestList())
        {
            CertificateID id = request.GetCertID();
            generator.AddResponse(id, Status(id));
        }
        DateTime now = DateTime.UtcNow;
        var producedAt = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second, DateTimeKind.Utc);
        BasicOcspResp basic = generator.Generate(new Asn1SignatureFactory(SignatureAlgorithm, ocsp.Key), new[] { ocsp.Cert }, producedAt);
        return new OCSPRespGenerator().Generate(OcspRespStatus.Successful, basic).GetEncoded();
    }

    private CertificateStatus Status(CertificateID id)
    {
        string hash = id.HashAlgOid;
        byte[] keyBits = ca.CertificateStructure.SubjectPublicKeyInfo.PublicKey.GetBytes();
        byte[] keyId = ca.GetExtensionValue(X509Extensions.SubjectKeyIdentifier) is Asn1OctetString ski
            ? SubjectKeyIdentifier.GetInstance(ski.GetOctets()).GetKeyIdentifier() : null;
        bool fromCa = Arrays.AreEqual(id.GetIssuerNameHash(), DigestUtilities.CalculateDigest(hash, ca.SubjectDN.GetEncoded()))
            && (Arrays.AreEqual(id.GetIssuerKeyHash(), DigestUtilities.CalculateDigest(hash, keyBits)) || Arrays.AreEqual(id.GetIssuerKeyHash(), keyId));
        if (!fromCa)
            return new UnknownStatus();
        X509CrlEntry entry = crl.GetRevokedCertificate(id.SerialNumber);
        if (entry != null)
        {
            var reason = entry.GetExtensionValue(X509Extensions.ReasonCode) is Asn1OctetString code
                ? DerEnumerated.GetInstance(code.GetOctets()).IntValueExact : CrlReason.Unspecified;
            return new RevokedStatus(entry.RevocationDate, reason);
        }
        return issued.Contains(id.SerialNumber) ? CertificateStatus.Good : new UnknownStatus();
    }

    public void Dispose()
    {
        listener.Close();
    }
}
