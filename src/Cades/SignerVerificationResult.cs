using System.Text;
using Org.BouncyCastle.Asn1.Esf;
using Org.BouncyCastle.X509;

namespace Kz.BelvaTro.Cades
{
    /// <summary>
    /// What the CAdES checks found for one signer.
    /// </summary>
    public class SignerVerificationResult
    {
        /// <summary>
        /// Holds the findings for one signer. Flags default to false, and lists start empty rather
        /// than null.
        /// </summary>
        public X509Certificate SignerCertificate { get; set; }
        public X509Certificate IssuerCertificate { get; set; }
        public X509Certificate RootCertificate { get; set; }
        public List<X509Certificate> CertificateChain { get; set; } = new List<X509Certificate>();
        public string SignatureAlgorithm { get; set; }
        public string DigestAlgorithm { get; set; }
        public DateTime? SigningTime { get; set; }
        public bool IsSignatureValid { get; set; }

        public bool HasTimestampToken { get; set; }
        public bool IsSignatureTimestampValid { get; set; }
        public bool IsTimestampValid { get; set; }
        public string TimestampAuthority { get; set; }
        public DateTime? TimestampDate { get; set; }

        public bool HasCompleteCertificateRefs { get; set; }
        public bool IsCompleteCertificateRefsValid { get; set; }
        public List<OtherCertID> CertRefsID { get; set; } = new List<OtherCertID>();

        public bool HasCompleteRevocationRefs { get; set; }
        public bool IsCompleteRevocationRefsValid { get; set; }
        public bool IsCertRefsMatchedToRevRefs { get; set; }
        public AList<CRLRef> ListCRL { get; set; } = new AList<CRLRef>();
        public AList<OcspResponsesID> ListOcsp { get; set; } = new AList<OcspResponsesID>();
        public List<string> CrlSources { get; set; } = new List<string>();

        public List<string> Errors { get; set; } = new List<string>();
        public List<string> ErrorsCRL { get; set; } = new List<string>();
        public List<string> ErrorsOcsp { get; set; } = new List<string>();
        public List<string> Warnings { get; set; } = new List<string>();

        /// <summary>
        /// A null certificate or date prints as an empty value after its label. Only Errors and
        /// Warnings are listed item by item.
        /// </summary>
        public string GetResultToString()
        {
            var sb = new StringBuilder();
            sb.AppendLine("Signer: " + SignerCertificate?.SubjectDN);
            sb.AppendLine($"Signature valid: {IsSignatureValid} ({SignatureAlgorithm}, digest {DigestAlgorithm})");
            // A DateTime prints in the current culture's format, so the text varies by machine.
            sb.AppendLine("Signing time: " + SigningTime);
            sb.AppendLine("Certificate chain:");
            foreach (X509Certificate cert in CertificateChain)
            {
                sb.AppendLine("  - " + cert.SubjectDN);
            }
            sb.AppendLine($"Timestamp: present {HasTimestampToken}, signature valid {IsSignatureTimestampValid}, time valid {IsTimestampValid}, {TimestampDate} by {TimestampAuthority}");
            sb.AppendLine($"Certificate refs: present {HasCompleteCertificateRefs}, valid {IsCompleteCertificateRefsValid}, count {CertRefsID.Count}");
            sb.AppendLine($"Revocation refs: present {HasCompleteRevocationRefs}, valid {IsCompleteRevocationRefsValid}, CRL {ListCRL.Count}, OCSP {ListOcsp.Count}");
            AppendList(sb, "Errors:", Errors);
            AppendList(sb, "Warnings:", Warnings);
            return sb.ToString();
        }

        /// <summary>
        /// An empty list writes nothing, not even its title. A null list throws.
        /// </summary>
        private static void AppendList(StringBuilder sb, string title, List<string> items)
        {
            if (items.Count == 0)
                return;
            sb.AppendLine(title);
            foreach (string item in items)
            {
                sb.AppendLine("  - " + item);
            }
        }
    }

    /// <summary>
    /// List of the references read from complete-revocation-refs.
    /// </summary>
    public class AList<T> : List<T>
    {
    }

    /// <summary>
    /// A CRL reference of complete-revocation-refs: the CRL's digest and its algorithm.
    /// </summary>
    public class CRLRef
    {
        private readonly CrlValidatedID crlId;

        public CRLRef(CrlValidatedID crlId)
        {
            this.crlId = crlId;
        }

        /// <summary>
        /// Returns the dotted OID, not an algorithm name. A bare SHA-1 hash reports the SHA-1 OID.
        /// </summary>
        public string GetAlgorithm() => crlId.CrlHash.HashAlgorithm.Algorithm.Id;

        public byte[] GetDigestValue() => crlId.CrlHash.GetHashValue();
    }

    /// <summary>
    /// Certificates in the order they were added, each once.
    /// </summary>
    public class OrderedUniqueCertificateList : IEnumerable<X509Certificate>
    {
        private readonly List<X509Certificate> certificates = new List<X509Certificate>();

        /// <summary>
        /// Null is dropped silently. Duplicates are found with X509Certificate.Equals in a linear
        /// search, so adding n certificates costs O(n²) comparisons.
        /// </summary>
        public void Add(X509Certificate certificate)
        {
            if (certificate != null && !certificates.Contains(certificate))
                certificates.Add(certificate);
        }

        public void AddRange(IEnumerable<X509Certificate> items)
        {
            foreach (X509Certificate certificate in items)
                Add(certificate);
        }

        public IEnumerator<X509Certificate> GetEnumerator() => certificates.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
