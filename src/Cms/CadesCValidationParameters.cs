/*
 * Holds the inputs for validating a CAdES-C signature. These are the signer, issuer, TSA, OCSP
 * responder and CRL issuer certificates, the raw timestamp token, encoded OCSP responses and CRLs,
 * and optional directory paths. The collections start empty rather than null, and the directory
 * paths start null.
 */
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;

using System.Collections;

namespace Kz.BelvaTro.Cms
{
    public class CadesCValidationParameters
    {
        public X509Certificate SignerCertificate { get; set; }

        public byte[] TsaToken { get; set; }

        /// <summary>
        /// Unlike the other properties, this one can be set only from within its own assembly.
        /// </summary>
        public TimeStampToken TimeStamp { get; internal set; }

        public X509Certificate TsaCertificate { get; set; }

        public X509Certificate OcspCertificate { get; set; }

        public X509Certificate CrlIssuer { get; set; }

        public X509Certificate Issuer { get; set; }

        public ArrayList ExtraCertificates { get; set; } = new ArrayList();

        public List<byte[]> OcspResponses { get; set; } = new List<byte[]>();

        public List<byte[]> Crls { get; set; } = new List<byte[]>();

        public string? CRLIncludedDirectory { get; set; } = null;

        public string? OCSPIncludedDirectory { get; set; } = null;

        public string? ExtraCertificatesDirectory { get; set; } = null;
        
        public string? ServiceCertificateIncludedDirecory { get; set; } = null;
    }

}
