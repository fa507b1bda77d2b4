using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Esf;
using Org.BouncyCastle.Asn1.Ess;
using Org.BouncyCastle.Asn1.Ocsp;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;
using Attribute = Org.BouncyCastle.Asn1.Cms.Attribute;
using AttributeTable = Org.BouncyCastle.Asn1.Cms.AttributeTable;

namespace Kz.BelvaTro.Cades
{
    /// <summary>
    /// Turns a signed message into CAdES-C: adds the signature time-stamp,
    /// complete-certificate-refs and complete-revocation-refs to each signer.
    /// </summary>
    public class CadesCGenerator
    {
        private readonly BasicOcspResp[] ocspResponses;
        private readonly IStore<X509Crl> crls;

        public CadesCGenerator(BasicOcspResp[] ocspResponses, IStore<X509Crl> crls)
        {
            // A missing OCSP array becomes empty, so RevocationRefs can read Length without a null
            // check. A missing CRL store is handled where it is read.
            this.ocspResponses = ocspResponses ?? Array.Empty<BasicOcspResp>();
            this.crls = crls;
        }

        /// <param name="signedData">The signed message</param>
        /// <param name="timeStampToken">The signature time-stamp token</param>
        /// <param name="tsaSigningCertificate">The token's signing-certificate attribute, which
        /// identifies the TSA certificate; referenced when given</param>
        /// <param name="digestName">Digest of the references</param>
        /// <param name="certificateChain">The signer's certificate and its issuers; all but the
        /// signer's own are referenced</param>
        public CmsSignedData CreateCadesC(CmsSignedData signedData, byte[] timeStampToken, Attribute tsaSigningCertificate,
            string digestName, X509Certificate[] certificateChain)
        {
            var hashAlgorithm = new AlgorithmIdentifier(DigestUtilities.GetObjectIdentifier(digestName));
            var signers = new List<SignerInformation>();
            // Certificate refs are rebuilt for each signer, because each signer's own certificate
            // is left out of its list. The revocation refs are the same for every signer.
            foreach (SignerInformation signer in signedData.GetSignerInfos().GetSigners())
            {
                var certRefs = new Asn1EncodableVector();
                foreach (X509Certificate cert in certificateChain)
                {
                    // The chain is referenced in the order given. The entry matching this signer's
                    // ID is skipped, so a chain holding only the signer's certificate gives an
                    // empty sequence.
                    if (!signer.SignerID.Match(cert))
                        certRefs.Add(new OtherCertID(Hash(hashAlgorithm, digestName, cert.GetEncoded())));
                }
                // The TSA reference always comes after the chain references.
                if (tsaSigningCertificate != null)
                    certRefs.Add(TsaCertificateRef(tsaSigningCertificate));

                // AttributeTable.Add returns a new table, so each result must be reassigned. A
                // signer with no unsigned attributes starts from an empty table.
                AttributeTable attributes = signer.UnsignedAttributes ?? new AttributeTable(new Asn1EncodableVector());
                // Without a token, no signature time-stamp attribute is added, but both reference
                // attributes still are. A token that is not valid DER throws here.
                if (timeStampToken != null)
                    attributes = attributes.Add(PkcsObjectIdentifiers.IdAASignatureTimeStampToken, Asn1Object.FromByteArray(timeStampToken));
                attributes = attributes.Add(PkcsObjectIdentifiers.IdAAEtsCertificateRefs, new DerSequence(certRefs));
                attributes = attributes.Add(PkcsObjectIdentifiers.IdAAEtsRevocationRefs, new DerSequence(RevocationRefs(hashAlgorithm, digestName)));
                // Unsigned attributes lie outside what the signer signed, so replacing them leaves
                // the signature value valid.
                signers.Add(SignerInformation.ReplaceUnsignedAttributes(signer, attributes));
            }
            // This returns a new message and leaves the input object unchanged.
            return CmsSignedData.ReplaceSigners(signedData, new SignerInformationStore(signers));
        }

        /// <summary>
        /// Builds one revocation reference from all the CRLs and OCSP responses given to the
        /// constructor. Each list stays null when it has no entries, and the third field is always
        /// null.
        /// </summary>
        private CrlOcspRef RevocationRefs(AlgorithmIdentifier hashAlgorithm, string digestName)
        {
            CrlListID crlIds = null;
            // A null selector makes the store return every CRL it holds.
            var crlList = crls?.EnumerateMatches(null).ToList() ?? new List<X509Crl>();
            if (crlList.Count > 0)
            {
                crlIds = new CrlListID(crlList.Select(crl => new CrlValidatedID(Hash(hashAlgorithm, digestName, crl.GetEncoded()))).ToArray());
            }

            OcspListID ocspIds = null;
            if (ocspResponses.Length > 0)
            {
                ocspIds = new OcspListID(ocspResponses.Select(resp =>
                {
                    byte[] encoded = resp.GetEncoded();
                    // The OCSP identifier takes the responder ID and producedAt from the decoded
                    // response. The digest covers the whole BasicOCSPResponse encoding.
                    var basic = BasicOcspResponse.GetInstance(encoded);
                    var identifier = new OcspIdentifier(basic.TbsResponseData.ResponderID, basic.TbsResponseData.ProducedAt);
                    return new OcspResponsesID(identifier, Hash(hashAlgorithm, digestName, encoded));
                }).ToArray());
            }
            return new CrlOcspRef(crlIds, ocspIds, null);
        }

        /// <summary>
        /// Only the first attribute value and its first certificate ID are used.
        /// </summary>
        private static OtherCertID TsaCertificateRef(Attribute signingCertificate)
        {
            Asn1Encodable value = signingCertificate.AttrValues[0];
            // A v1 ID holds a bare SHA-1 hash, so the reference carries no algorithm. Any other
            // attribute type is read as signing-certificate-v2.
            if (signingCertificate.AttrType.Equals(PkcsObjectIdentifiers.IdAASigningCertificate))
            {
                EssCertID certId = SigningCertificate.GetInstance(value).GetCerts()[0];
                return new OtherCertID(new OtherHash(certId.GetCertHash()));
            }
            EssCertIDv2 certIdV2 = SigningCertificateV2.GetInstance(value).GetCerts()[0];
            // This keeps the token's own hash algorithm, which may differ from digestName.
            return new OtherCertID(new OtherHash(new OtherHashAlgAndValue(certIdV2.HashAlgorithm, new DerOctetString(certIdV2.GetCertHash()))));
        }

        /// <summary>
        /// digestName must name the same algorithm that hashAlgorithm identifies. CreateCadesC
        /// builds both from the same name.
        /// </summary>
        private static OtherHash Hash(AlgorithmIdentifier hashAlgorithm, string digestName, byte[] data)
        {
            return new OtherHash(new OtherHashAlgAndValue(hashAlgorithm, new DerOctetString(DigestUtilities.CalculateDigest(digestName, data))));
        }
    }
}
