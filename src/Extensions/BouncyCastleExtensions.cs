using Kz.BelvaTro.CPWrapper;
using Kz.BelvaTro.Crypto.Operators;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Ocsp;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;
using Attribute = Org.BouncyCastle.Asn1.Cms.Attribute;
using AttributeTable = Org.BouncyCastle.Asn1.Cms.AttributeTable;
using SdkKey = Kz.BelvaTro.Crypto.AsymmetricKeyParameter;

namespace Kz.BelvaTro
{
    /// <summary>
    /// Members the SDK uses on BouncyCastle's CMS types.
    /// </summary>
    public static class CmsExtensions
    {
        extension(CmsSignedData signedData)
        {
            /// <summary>
            /// Every certificate the message carries.
            /// </summary>
            public X509Certificate[] input_certs => signedData.GetCertificates().EnumerateMatches(null).ToArray();

            public string SignedContentTypeOid => signedData.SignedContentType.Id;
        }

        extension(CmsSignedGenerator)
        {
            /// <summary>
            /// GOST 34.11-2015 (Streebog) 256 and 512.
            /// </summary>
            public static string DigestStribog32 => "1.2.643.7.1.1.2.2";

            public static string DigestStribog64 => "1.2.643.7.1.1.2.3";
        }

        extension(CmsSignedDataGenerator generator)
        {
            /// <summary>
            /// The content digest computed by the last Generate call.
            /// </summary>
            public byte[] GetMessageHash() => generator.GetGeneratedDigests().Values.First();

            /// <summary>
            /// Adds a signer whose key the provider holds. The signature algorithm follows from the
            /// key and the digest.
            /// </summary>
            public void AddSigner(SdkKey privateKey, X509Certificate cert, string digestOid,
                AttributeTable signedAttributes, AttributeTable unsignedAttributes)
            {
                bool rsa = privateKey.Algid >= CpTumar.RSA1024Exchange && privateKey.Algid <= CpTumar.RSA2048Exchange
                    || privateKey.Algid >= CpTumar.RSA1024Signature && privateKey.Algid <= CpTumar.RSA2048Signature;
                var algorithm = Asn1SignatureFactory.Algorithms.FirstOrDefault(a => a.DigestOid == digestOid && a.Name.EndsWith("RSA") == rsa);
                if (algorithm.Name == null)
                    throw new CmsException("No signature algorithm for digest " + digestOid);

                var builder = new SignerInfoGeneratorBuilder().WithSignedAttributeGenerator(signedAttributes == null
                    ? new DefaultSignedAttributeTableGenerator()
                    : new DefaultSignedAttributeTableGenerator(signedAttributes));
                if (unsignedAttributes != null)
                    builder.WithUnsignedAttributeGenerator(new SimpleAttributeTableGenerator(unsignedAttributes));
                generator.AddSignerInfoGenerator(builder.Build(new Asn1SignatureFactory(algorithm.Name, privateKey), cert));
            }
        }

        extension(RecipientID rid)
        {
            public byte[] m_keyIdentifier => rid.KeyIdentifier;
        }
    }

    /// <summary>
    /// Members the SDK uses on BouncyCastle's time-stamp and OCSP types.
    /// </summary>
    public static class TspOcspExtensions
    {
        extension(TimeStampResponse response)
        {
            /// <summary>
            /// The token's signing-certificate attribute, null when it has the other version.
            /// </summary>
            public Attribute signercertV1 => response.TimeStampToken?.SignedAttributes[PkcsObjectIdentifiers.IdAASigningCertificate];

            public Attribute signercertV2 => response.TimeStampToken?.SignedAttributes[PkcsObjectIdentifiers.IdAASigningCertificateV2];
        }

        extension(RespID respId)
        {
            public ResponderID id => respId.ToAsn1Object();
        }

        extension(OcspReqGenerator generator)
        {
            /// <summary>
            /// A request signed with a key the provider holds.
            /// </summary>
            public OcspReq Generate(string signingAlgorithm, SdkKey privateKey, X509Certificate[] chain)
                => generator.Generate(new Asn1SignatureFactory(signingAlgorithm, privateKey), chain);
        }
    }

    /// <summary>
    /// Members the SDK uses on BouncyCastle's certificate, key and digest types.
    /// </summary>
    public static class CryptoExtensions
    {
        extension(X509Certificate certificate)
        {
            /// <summary>
            /// Checks that the issuer's key signed this certificate; throws when it did not.
            /// </summary>
            public void Verify(X509Certificate issuer) => certificate.Verify(issuer.GetPublicKey());
        }

        extension(AsymmetricKeyParameter key)
        {
            /// <summary>
            /// The key's SubjectPublicKeyInfo DER, the form the provider imports.
            /// </summary>
            public byte[] PublicKey => Org.BouncyCastle.X509.SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(key).GetDerEncoded();
        }

        extension(DerObjectIdentifier oid)
        {
            public string GetID() => oid.Id;
        }

        extension(IDigest digest)
        {
            public void Dispose()
            {
                if (digest is IDisposable disposable)
                    disposable.Dispose();
                else
                    digest.Reset();
            }
        }
    }
}
