using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Ocsp;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Security;

namespace Kz.BelvaTro.Cades
{
    /// <summary>
    /// Builds the parts of an OCSP request.
    /// </summary>
    public class OCSPHelper
    {
        /// <summary>
        /// The certificate's ID from its issuer's name and key identifier: the name is hashed with
        /// the digest algorithm, the key identifier is taken as it is.
        /// </summary>
        public CertificateID CreateCertificateID(string digestAlgorithm, byte[] issuerKeyId, X509Name issuerName, BigInteger serialNumber)
        {
            var hashAlgorithm = new AlgorithmIdentifier(new DerObjectIdentifier(digestAlgorithm));
            byte[] issuerNameHash = DigestUtilities.CalculateDigest(digestAlgorithm, issuerName.GetEncoded());
            return new CertificateID(new CertID(hashAlgorithm, new DerOctetString(issuerNameHash),
                new DerOctetString(issuerKeyId), new DerInteger(serialNumber)));
        }
    }
}
