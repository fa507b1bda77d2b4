using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;

namespace Kz.BelvaTro.Cades
{
    /// <summary>
    /// What CADESCms needs to sign: the signer's certificate and chain, the algorithms chosen
    /// from the key, and for CAdES-C the TSA and OCSP services and the folder for their answers.
    /// </summary>
    public class CadesSigningParameters
    {
        public X509Certificate SigningCertificate { get; set; }

        /// <summary>
        /// The signer's certificate and its issuers.
        /// </summary>
        public List<X509Certificate> CertificateChain { get; set; } = new List<X509Certificate>();

        public X509Certificate CACertificate { get; set; }

        public DigestAlgorithm DigestAlgorithm { get; set; }

        public SignatureAlgorithm SignatureAlgorithm { get; set; }

        public string TSPurl { get; set; }

        public string OCSPUrl { get; set; }

        /// <summary>
        /// Folder that receives the time-stamp and OCSP answers and the TSA certificate.
        /// </summary>
        public string ResponceFolder { get; set; }

        public X509Certificate TSPCertificate { get; set; }

        public X509Certificate OCSPCertificate { get; set; }

        public bool includeOCSPandTSPcertInCertReference { get; set; }

        /// <summary>
        /// CRLs referenced in complete-revocation-refs.
        /// </summary>
        public IStore<X509Crl> CrlStore_ { get; set; }

        public BasicOcspResp[] OcspResponses { get; private set; } = Array.Empty<BasicOcspResp>();

        /// <summary>
        /// Keeps the OCSP answers that arrived; a request that got none leaves a null slot.
        /// </summary>
        public void SetOCSP(BasicOcspResp[] responses)
        {
            OcspResponses = responses.Where(r => r != null).ToArray();
        }
    }

    public sealed class DigestAlgorithm
    {
        public static readonly DigestAlgorithm SHA1 = new DigestAlgorithm("SHA-1", "1.3.14.3.2.26");
        public static readonly DigestAlgorithm GOST3411 = new DigestAlgorithm("GOST3411", "1.2.643.2.2.9");
        public static readonly DigestAlgorithm STRIBOG32 = new DigestAlgorithm("GOST3411-2012-256", "1.2.643.7.1.1.2.2");
        public static readonly DigestAlgorithm STRIBOG64 = new DigestAlgorithm("GOST3411-2012-512", "1.2.643.7.1.1.2.3");

        private readonly string name;
        private readonly string oid;

        private DigestAlgorithm(string name, string oid)
        {
            this.name = name;
            this.oid = oid;
        }

        public string GetName() => name;

        public string GetOid() => oid;
    }

    public sealed class SignatureAlgorithm
    {
        public static readonly SignatureAlgorithm RSA = new SignatureAlgorithm("1.2.840.113549.1.1.5");
        public static readonly SignatureAlgorithm GOST3410 = new SignatureAlgorithm("1.2.643.2.2.3");
        public static readonly SignatureAlgorithm GOST_2015_32 = new SignatureAlgorithm("1.2.643.7.1.1.3.2");
        public static readonly SignatureAlgorithm GOST_2015_64 = new SignatureAlgorithm("1.2.643.7.1.1.3.3");

        private readonly string oid;

        private SignatureAlgorithm(string oid)
        {
            this.oid = oid;
        }

        public string GetOid() => oid;
    }
}
