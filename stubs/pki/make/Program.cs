// Makes the demo PKI of stubs/pki: a GOST 2012-256 CA, user containers, the TSA and OCSP keys
// and a CRL with one revoked certificate. Run: dotnet run --project stubs/pki/make -- stubs/pki
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.CryptoPro;
using Org.BouncyCastle.Asn1.Rosstandart;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;

const string Password = "demo-pass";
string dir = args.Length > 0 ? args[0] : ".";
var random = new SecureRandom();
var notBefore = new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc);
var notAfter = new DateTime(2075, 1, 1, 0, 0, 0, DateTimeKind.Utc);

AsymmetricCipherKeyPair Gost(DerObjectIdentifier paramSet, DerObjectIdentifier digestParamSet, string algorithm)
{
    var parameters = new ECGost3410Parameters(new ECNamedDomainParameters(paramSet, ECGost3410NamedCurves.GetByOid(paramSet)),
        paramSet, digestParamSet, null);
    var generator = new ECKeyPairGenerator(algorithm);
    generator.Init(new ECKeyGenerationParameters(parameters, random));
    return generator.GenerateKeyPair();
}

AsymmetricCipherKeyPair Gost256() => Gost(RosstandartObjectIdentifiers.id_tc26_gost_3410_12_256_paramSetA,
    RosstandartObjectIdentifiers.id_tc26_gost_3411_12_256, "ECGOST3410");

var ca = Gost256();
var caName = new X509Name("CN=Security Demo CA, O=Security Demo, C=KZ");
X509Certificate caCert = Issue(1, caName, ca.Public, ca.Private, caName, null, true, KeyUsage.KeyCertSign | KeyUsage.CrlSign, null);

X509Certificate Issue(long serial, X509Name subject, AsymmetricKeyParameter publicKey, AsymmetricKeyParameter signingKey,
    X509Name issuer, X509Certificate issuerCert, bool isCa, int keyUsage, KeyPurposeID purpose)
{
    var generator = new X509V3CertificateGenerator();
    generator.SetSerialNumber(BigInteger.ValueOf(serial));
    generator.SetIssuerDN(issuer);
    generator.SetSubjectDN(subject);
    generator.SetNotBefore(notBefore);
    generator.SetNotAfter(notAfter);
    generator.SetPublicKey(publicKey);
    generator.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(isCa));
    generator.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(keyUsage));
    generator.AddExtension(X509Extensions.SubjectKeyIdentifier, false, X509ExtensionUtilities.CreateSubjectKeyIdentifier(publicKey));
    generator.AddExtension(X509Extensions.AuthorityKeyIdentifier, false,
        X509ExtensionUtilities.CreateAuthorityKeyIdentifier(issuerCert?.GetPublicKey() ?? publicKey));
    if (purpose != null)
        generator.AddExtension(X509Extensions.ExtendedKeyUsage, true, new ExtendedKeyUsage(purpose));
    return generator.Generate(new Asn1SignatureFactory("GOST3411-2012-256WITHECGOST3410-2012-256", signingKey));
}

void Write(string name, byte[] data) => File.WriteAllBytes(Path.Combine(dir, name), data);

// One PKCS#12 container with the given keys, each with its certificate and the CA certificate.
void Container(string name, params (string alias, AsymmetricCipherKeyPair key, X509Certificate cert)[] entries)
{
    var store = new Pkcs12StoreBuilder()
        .SetKeyAlgorithm(Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc)
        .SetCertAlgorithm(Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc)
        .Build();
    foreach (var (alias, key, cert) in entries)
    {
        store.SetKeyEntry(alias, new AsymmetricKeyEntry(key.Private),
            new[] { new X509CertificateEntry(cert), new X509CertificateEntry(caCert) });
    }
    using var stream = new MemoryStream();
    store.Save(stream, Password.ToCharArray(), random);
    Write(name, stream.ToArray());
}

(string, AsymmetricCipherKeyPair, X509Certificate) User(string alias, long serial, string cn, AsymmetricCipherKeyPair key, int keyUsage,
    KeyPurposeID purpose = null)
{
    return (alias, key, Issue(serial, new X509Name("CN=" + cn + ", O=Security Demo, C=KZ"), key.Public, ca.Private, caName, caCert, false, keyUsage, purpose));
}

const int Signing = KeyUsage.DigitalSignature | KeyUsage.NonRepudiation;
const int Exchange = KeyUsage.KeyEncipherment | KeyUsage.KeyAgreement;

Write("ca.cer", caCert.GetEncoded());
Container("gost256.p12",
    User("sign", 0x1001, "Demo User GOST 2012-256 Sign", Gost256(), Signing),
    User("exchange", 0x1002, "Demo User GOST 2012-256 Exchange", Gost256(), Exchange));
Container("gost512.p12", User("sign", 0x1003, "Demo User GOST 2012-512", Gost(RosstandartObjectIdentifiers.id_tc26_gost_3410_12_512_paramSetA,
    RosstandartObjectIdentifiers.id_tc26_gost_3411_12_512, "ECGOST3410"), Signing));
Container("gost2001.p12", User("sign", 0x1004, "Demo User GOST 2001", Gost(CryptoProObjectIdentifiers.GostR3410x2001CryptoProA,
    CryptoProObjectIdentifiers.GostR3411x94CryptoProParamSet, "ECGOST3410"), Signing));

var rsaGenerator = new RsaKeyPairGenerator();
rsaGenerator.Init(new KeyGenerationParameters(random, 2048));
Container("rsa.p12", User("sign", 0x1005, "Demo User RSA", rsaGenerator.GenerateKeyPair(), Signing | KeyUsage.KeyEncipherment));

var tsa = User("tsa", 0x1006, "Demo TSA", Gost256(), Signing, KeyPurposeID.id_kp_timeStamping);
Container("tsa.p12", tsa);
Write("tsa.cer", tsa.Item3.GetEncoded());
var ocsp = User("ocsp", 0x1007, "Demo OCSP", Gost256(), Signing, KeyPurposeID.id_kp_OCSPSigning);
Container("ocsp.p12", ocsp);
Write("ocsp.cer", ocsp.Item3.GetEncoded());

var revoked = User("revoked", 0x1008, "Demo Revoked User", Gost256(), Signing);
Write("revoked.cer", revoked.Item3.GetEncoded());

var crlGenerator = new X509V2CrlGenerator();
crlGenerator.SetIssuerDN(caName);
crlGenerator.SetThisUpdate(notBefore);
crlGenerator.SetNextUpdate(notAfter);
crlGenerator.AddCrlEntry(revoked.Item3.SerialNumber, new DateTime(2025, 6, 1, 0, 0, 0, DateTimeKind.Utc), CrlReason.KeyCompromise);
crlGenerator.AddExtension(X509Extensions.AuthorityKeyIdentifier, false, X509ExtensionUtilities.CreateAuthorityKeyIdentifier(caCert));
crlGenerator.AddExtension(X509Extensions.CrlNumber, false, new CrlNumber(BigInteger.One));
Write("ca.crl", crlGenerator.Generate(new Asn1SignatureFactory("GOST3411-2012-256WITHECGOST3410-2012-256", ca.Private)).GetEncoded());
Console.WriteLine("Demo PKI written to " + Path.GetFullPath(dir));
