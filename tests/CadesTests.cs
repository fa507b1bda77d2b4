using System.Text;
using Kz.BelvaTro.Cms;
using Kz.BelvaTro.Crypto;
using Org.BouncyCastle.Asn1.Esf;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;
using Xunit;

namespace Security.Tests
{
    public class CadesTests
    {
        private static readonly byte[] Content = Encoding.ASCII.GetBytes("Invoice 2026-12");

        private static X509Crl Crl() => new X509CrlParser().ReadCrl(File.ReadAllBytes(Demo.Pki("ca.crl")));

        /// <summary>
        /// Signs Content as CAdES-C through the loopback TSA and OCSP servers. The fetched
        /// responses and service certificates land in a fresh temp folder, which the verifier from
        /// Verifier later reads.
        /// </summary>
        private static (byte[] Message, string Folder) SignCadesC(string container = "gost256.p12", int keySpec = 2, Func<AsymmetricCipherKeyPair, List<X509Certificate>> chain = null)
        {
            AsymmetricCipherKeyPair key = CmsTests.Key(container, keySpec);
            string folder = Demo.TempDir();
            var cades = new CADESCms(2) { privateKey = key.Private, input = Content };
            cades.signingParameters.SigningCertificate = key.x509Certificate;
            // A chain callback replaces the default of signer plus CA certificate. Passing none
            // keeps that default.
            cades.signingParameters.CertificateChain = chain?.Invoke(key) ?? new List<X509Certificate> { key.x509Certificate, key.CA_X509Certificate };
            cades.signingParameters.TSPurl = Demo.Server.TsaUrl;
            cades.signingParameters.OCSPUrl = Demo.Server.OcspUrl;
            cades.signingParameters.ResponceFolder = folder;
            cades.signingParameters.CrlStore_ = CollectionUtilities.CreateStore(new[] { Crl() });
            return (cades.GenerateCMS(), folder);
        }

        /// <summary>
        /// Trusts the demo CA through ExtraCertificates. Certificates, service certificates and
        /// OCSP answers come from the signing folder; CRLs come from the PKI folder that holds
        /// ca.crl.
        /// </summary>
        private static CADESCms Verifier(string folder)
        {
            var verifier = new CADESCms(2);
            verifier.validationParameters.ExtraCertificates.Add(Demo.Cert("ca.cer"));
            verifier.validationParameters.ExtraCertificatesDirectory = folder;
            verifier.validationParameters.ServiceCertificateIncludedDirecory = folder;
            verifier.validationParameters.OCSPIncludedDirectory = folder;
            verifier.validationParameters.CRLIncludedDirectory = Path.GetDirectoryName(Demo.Pki("ca.crl"));
            return verifier;
        }

        [Fact]
        public void CadesC_SignsWithTimeStampAndRevocationRefs_AndVerifies()
        {
            var (message, folder) = SignCadesC();
            var verifier = Verifier(folder);

            bool valid = verifier.VerifyCadesC(message);

            string report = verifier.verificationResult.GetResultToString();
            Assert.True(valid, report);
            Assert.True(File.Exists(Path.Combine(folder, "tspResp.tsp")));
            Assert.True(File.Exists(Path.Combine(folder, "tspCert4102.cer")));
            Assert.True(File.Exists(Path.Combine(folder, "ocspResp1.ocsp")));
            var signer = verifier.verificationResult.Signers.Single();
            Assert.Equal(2, signer.CertificateChain.Count);
            // With the chain {signer, CA} only the CA is sent to OCSP, so one answer. The two
            // certificate refs match the two chain certificates.
            Assert.Equal((1, 1, 2), (signer.ListCRL.Count, signer.ListOcsp.Count, signer.CertRefsID.Count));
            Assert.True(signer.IsSignatureTimestampValid && signer.IsCompleteCertificateRefsValid && signer.IsCompleteRevocationRefsValid);
            Assert.Contains("Signer: CN=Demo User GOST 2012-256 Sign", report);
            Assert.Contains("  - CN=Security Demo CA", report);
            Assert.Contains("Timestamp: present True, signature valid True, time valid True", report);
            Assert.Contains("Revocation refs: present True, valid True, CRL 1, OCSP 1", report);
        }

        [Fact]
        public void CadesC_ReportsReferencesThatDoNotMatch()
        {
            var (message, folder) = SignCadesC();
            var verifier = Verifier(folder);
            // Without the folder the referenced certificates cannot be found. A CA certificate
            // passed as a CRL leaves the CRL ref unmatched.
            verifier.validationParameters.ExtraCertificatesDirectory = null;
            verifier.validationParameters.CRLIncludedDirectory = null;
            verifier.validationParameters.Crls.Add(Demo.Cert("ca.cer").GetEncoded());

            Assert.False(verifier.VerifyCadesC(message));

            var errors = verifier.verificationResult.Signers.Single().Errors;
            // Errors are matched by message prefix, one in Russian, so rewording those messages
            // breaks this test.
            Assert.Contains(errors, e => e.StartsWith("Certificate reference not found"));
            Assert.Contains(errors, e => e.StartsWith("Не найден CRL"));
            Assert.Contains("Errors:", verifier.verificationResult.GetResultToString());
        }

        [Fact]
        public void CadesC_ChecksEitherSigningCertificateAttribute_AndNeedsATrustedRoot()
        {
            // The RSA exchange key signs with SHA-1 and the version 1 attribute.
            var (sha1, sha1Folder) = SignCadesC("rsa.p12", 1);
            // A chain without the issuer: the verifier that does not know the CA reaches no root.
            var (leafOnly, leafFolder) = SignCadesC(chain: key => new List<X509Certificate> { key.x509Certificate });
            var untrusting = Verifier(leafFolder);
            untrusting.validationParameters.ExtraCertificates.Clear();

            Assert.True(Verifier(sha1Folder).VerifyCadesC(sha1), Verifier(sha1Folder).verificationResult?.GetResultToString());
            // The SHA-1 signature carries the version 1 signing-certificate attribute, not the
            // version 2 one.
            Assert.NotNull(new CmsSignedData(sha1).GetSignerInfos().GetSigners().Single().SignedAttributes[PkcsObjectIdentifiers.IdAASigningCertificate]);
            Assert.True(Verifier(leafFolder).VerifyCadesC(leafOnly));
            // Without the CA no root is reached, yet nothing is added to the signer's Errors.
            Assert.False(untrusting.VerifyCadesC(leafOnly));
            Assert.Empty(untrusting.verificationResult.Signers.Single().Errors);
        }

        [Fact]
        public void CadesC_AsksOcspForEveryChainCertificateButTheSigners()
        {
            // The chain need not hold the signer's own certificate.
            var (message, folder) = SignCadesC(chain: key => new List<X509Certificate> { key.CA_X509Certificate });
            // A self-signed RSA certificate with no extensions, hence no key identifier for its
            // issuer.
            var noIssuerKeyId = new X509V3CertificateGenerator();
            var keys = GeneratorUtilities.GetKeyPairGenerator("RSA");
            keys.Init(new Org.BouncyCastle.Crypto.KeyGenerationParameters(new SecureRandom(), 1024));
            var pair = keys.GenerateKeyPair();
            noIssuerKeyId.SetSerialNumber(BigInteger.One);
            noIssuerKeyId.SetIssuerDN(new X509Name("CN=No key identifier"));
            noIssuerKeyId.SetSubjectDN(new X509Name("CN=No key identifier"));
            noIssuerKeyId.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            noIssuerKeyId.SetNotAfter(DateTime.UtcNow.AddDays(1));
            noIssuerKeyId.SetPublicKey(pair.Public);
            X509Certificate root = noIssuerKeyId.Generate(new Org.BouncyCastle.Crypto.Operators.Asn1SignatureFactory("SHA256WITHRSA", pair.Private));

            // The OCSP answer file is named after the CA's serial. With the signer left out of the
            // chain, the CA is the only certificate asked about.
            Assert.True(File.Exists(Path.Combine(folder, "ocspResp" + Demo.Cert("ca.cer").SerialNumber + ".ocsp")));
            // The message embeds only the chain it was given, here just the CA certificate.
            Assert.Single(new CmsSignedData(message).GetCertificates().EnumerateMatches(null));
            // No OCSP request can name a certificate without its issuer's key identifier.
            Assert.ThrowsAny<Exception>(() => SignCadesC(chain: key => new List<X509Certificate> { key.x509Certificate, root }));
        }
    

        /// <summary>
        /// With revocation: one CRL and one OCSP answer for the signer's serial. Without: null for
        /// both.
        /// </summary>
        private static CadesTSigner TSigner(AsymmetricCipherKeyPair key, bool withRevocation, byte[] token)
        {
            BasicOcspResp[] answers = withRevocation
                ? new[] { (BasicOcspResp)new OcspResp(OcspTests.Answer(key.x509Certificate.SerialNumber)).GetResponseObject() }
                : null;
            return new CadesTSigner(key.x509Certificate, key.Private,
                CollectionUtilities.CreateStore(new[] { key.x509Certificate, key.CA_X509Certificate }),
                withRevocation ? CollectionUtilities.CreateStore(new[] { Crl() }) : null, answers, token);
        }

        [Fact]
        public void CadesT_SignsWithTokenAndRevocationValues()
        {
            AsymmetricCipherKeyPair key = CmsTests.Key("rsa.p12");
            // The test only checks that the token is embedded unchanged, so its imprint need not
            // belong to this signature.
            var request = new TimeStampRequestGenerator().Generate(TspAlgorithms.Sha256, new byte[32]);
            byte[] token = new TimeStampResponse(Demo.Post(Demo.Server.TsaUrl, request.GetEncoded())).TimeStampToken.GetEncoded();

            byte[] signed = TSigner(key, true, token).SignData(Content);

            var cms = new CmsSignedData(signed);
            SignerInformation signer = cms.GetSignerInfos().GetSigners().Single();
            Assert.True(signer.Verify(key.x509Certificate));
            var content = new MemoryStream();
            cms.SignedContent.Write(content);
            Assert.Equal(Content, content.ToArray());
            // The attribute's value is the token itself.
            Assert.Equal(token, signer.UnsignedAttributes[PkcsObjectIdentifiers.IdAASignatureTimeStampToken].AttrValues[0].GetEncoded());
            var values = RevocationValues.GetInstance(signer.UnsignedAttributes[PkcsObjectIdentifiers.IdAAEtsRevocationValues].AttrValues[0]);
            Assert.Equal(Crl().GetEncoded(), values.GetCrlVals().Single().GetEncoded());
            Assert.Single(values.GetOcspVals());
        }

        [Fact]
        public void CreateRevocationValues_TakesWhatItIsGiven()
        {
            AsymmetricCipherKeyPair key = CmsTests.Key("rsa.p12");

            // An empty token is enough here, since only the revocation values are built.
            RevocationValues with = TSigner(key, true, new byte[0]).CreateRevocationValues();
            RevocationValues without = TSigner(key, false, new byte[0]).CreateRevocationValues();

            Assert.Equal((1, 1), (with.GetCrlVals().Length, with.GetOcspVals().Length));
            // Null stores give empty arrays, not null.
            Assert.Equal((0, 0), (without.GetCrlVals().Length, without.GetOcspVals().Length));
        }
    }
}
