/*
 * Builds and checks CAdES signatures as CMS SignedData using BouncyCastle. The type given to the
 * constructor decides whether GenerateCMS produces a basic signed message with signed attributes
 * (GenerateB) or a CAdES-C message (GenerateC). GenerateC also fetches a timestamp and OCSP
 * responses over HTTP, writes them to a folder and hands them to CadesCGenerator. VerifyCMS checks
 * messages for any type but 2, and VerifyCadesC checks CAdES-C messages. VerifyCadesC builds a
 * certificate chain and matches the complete-certificate-refs and complete-revocation-refs
 * attributes against certificates, CRLs and OCSP responses taken from CadesCValidationParameters
 * and from directories. The public fields privateKey, input and signingParameters must be set
 * before generating, and results accumulate in verificationResult.
 */
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Esf;
using Org.BouncyCastle.Asn1.Ess;
using Org.BouncyCastle.Asn1.Ocsp;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Kz.BelvaTro.Cades;
using Kz.BelvaTro.Crypto;
using Kz.BelvaTro.CPWrapper;
using Kz.BelvaTro.Crypto.Digests;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.Utilities.IO;
using Org.BouncyCastle.X509;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Org.BouncyCastle.Cms;
using AttributeTable = Org.BouncyCastle.Asn1.Cms.AttributeTable;
using IDigest = Org.BouncyCastle.Crypto.IDigest;

namespace Kz.BelvaTro.Cms
{
    using Asn1 = Org.BouncyCastle.Asn1;

    public class CADESCms
    {
        /// <summary>
        /// Signing key. SetDigestAlgorithm reads its Algid to pick algorithms, both generators sign
        /// with it, and CreateOCSPRequest uses it to sign OCSP requests; GenerateB and GenerateC
        /// throw ArgumentNullException when it is null.
        /// </summary>
        public AsymmetricKeyParameter privateKey;
        /// <summary>
        /// Passed to AddSigner as the unsigned attributes when generating, and may be null there;
        /// VerifyCMS overwrites it with the unsigned attributes of the signer it verified.
        /// </summary>
        public Asn1.Cms.AttributeTable unsignedAttributesTable { get; set; }
        /// <summary>
        /// Carries the signing certificate, chain, TSP and OCSP URLs and output folder. It is also
        /// written back to: SetDigestAlgorithm sets the algorithms, and GenerateC sets
        /// CACertificate, TSPCertificate and the OCSP responses.
        /// </summary>
        public CadesSigningParameters signingParameters;
        /// <summary>
        /// Has two roles: the raw content to sign for GenerateCMS, and the encoded CMS message to
        /// check for VerifyCMS.
        /// </summary>
        public byte[] input;
        /// <summary>
        /// Holds the attribute table the last generator built, or the signed attributes of the
        /// signer VerifyCMS accepted.
        /// </summary>
        public AttributeTable signedAttributesTable { get; set; }
        /// <summary>
        /// Content type OID of the last generated or parsed message; GetContentType returns it.
        /// </summary>
        string contentType;
        /// <summary>
        /// Encapsulated content pulled out of the message by VerifyCMS; stays null for a detached
        /// message or before any verification.
        /// </summary>
        byte[] signedData;
        /// <summary>
        /// Filled by VerifyCMS from the parsed message; null until then.
        /// </summary>
        X509Certificate[] cmsCerts;
        /// <summary>
        /// Set to 1 or 2 by the constructor; any other constructor argument leaves it at zero.
        /// </summary>
        private int cadesType;
        X509Certificate SignerCertificate;
        /// <summary>
        /// Replaced with a fresh result object at the start of every VerifyCMS and VerifyCadesC
        /// call, so results never carry over between calls.
        /// </summary>
        public CadesVerificationResult verificationResult;
        /// <summary>
        /// Inputs for VerifyCadesC and its helpers: fallback signer and TSA certificates, extra
        /// certificates, CRLs, OCSP responses, a TSA token and the directories those may be read
        /// from.
        /// </summary>
        public CadesCValidationParameters validationParameters;


        /// <summary>
        /// Type 1 routes GenerateCMS to GenerateB and type 2 to GenerateC; both create empty
        /// signing and validation parameter objects. Any other value leaves both parameter objects
        /// null and cadesType at zero, so GenerateCMS then throws.
        /// </summary>
        public CADESCms(int type)
        {
            switch (type)
            {
                case 1:
                    signingParameters = new CadesSigningParameters();
                    validationParameters = new CadesCValidationParameters();
                    cadesType = 1;
                    break;
                case 2:
                    signingParameters = new CadesSigningParameters();
                    validationParameters = new CadesCValidationParameters();
                    cadesType = 2;
                    break;
            }
        }

        /// <summary>
        /// Returns the certificates captured by the last VerifyCMS call, or null if VerifyCMS has
        /// not run.
        /// </summary>
        public X509Certificate[] GetCMSCertificates()
        {
            return cmsCerts;
        }
        public X509Certificate GetSignerCertificate()
        {
            return SignerCertificate;
        }
        /// <summary>
        /// Set by GenerateB, GenerateC and VerifyCMS; null before any of them has run.
        /// </summary>
        public string GetContentType()
        {
            return contentType;
        }
        /// <summary>
        /// Returns the encapsulated content VerifyCMS extracted; null for a detached signature.
        /// </summary>
        public byte[] GetSignedData()
        {
            return signedData;
        }
        /// <summary>
        /// Overwrites any algorithms the caller put in signingParameters, choosing a digest and
        /// signature pair from the key's Algid. RSA2048Exchange gives SHA1 with RSA, 10826 gives
        /// STRIBOG32 with GOST_2015_32, and ECGostSign2015_512 gives STRIBOG64 with GOST_2015_64.
        /// Every other value falls through to GOST3411 with GOST3410.
        /// </summary>
        private void SetDigestAlgorithm()
        {
            if (privateKey.Algid == CpTumar.RSA2048Exchange)
            {
                signingParameters.DigestAlgorithm = DigestAlgorithm.SHA1;
                signingParameters.SignatureAlgorithm = SignatureAlgorithm.RSA;
            }
            else if (privateKey.Algid == 10826)
            {
                signingParameters.DigestAlgorithm = DigestAlgorithm.STRIBOG32;
                signingParameters.SignatureAlgorithm = SignatureAlgorithm.GOST_2015_32;
            }
            else if (privateKey.Algid == CpTumar.ECGostSign2015_512)
            {
                signingParameters.DigestAlgorithm = DigestAlgorithm.STRIBOG64;
                signingParameters.SignatureAlgorithm = SignatureAlgorithm.GOST_2015_64;
            }
            else
            {
                signingParameters.DigestAlgorithm = DigestAlgorithm.GOST3411;
                signingParameters.SignatureAlgorithm = SignatureAlgorithm.GOST3410;
            }
        }
        /// <summary>
        /// Dispatches on the constructor's type; with any type other than 1 or 2 it throws an
        /// ArgumentNullException naming cadesType.
        /// </summary>
        public byte[] GenerateCMS()
        {
            switch (cadesType)
            {
                case 1:
                    return GenerateB();
                case 2:
                    return GenerateC();
                default:
                    throw new ArgumentNullException("cadesType");

            }
        }

        /// <summary>
        /// Signs input like GenerateB, then requires ResponceFolder. It requests a timestamp from
        /// TSPurl and an OCSP response from OCSPUrl for each chain certificate other than the
        /// signer, saving each raw response as a file. It then rebuilds the message through
        /// CadesCGenerator. Every failure is rethrown as a plain Exception carrying only the
        /// original message, so the exception type and stack are lost to callers.
        /// </summary>
        private byte[] GenerateC()
        {
            byte[] message = null;
            try
            {
                if (signingParameters == null)
                {
                    throw new ArgumentNullException("signingParameters");
                }
                if (privateKey == null)
                {
                    throw new ArgumentNullException("privateKey");
                }
                if (input == null)
                {
                    throw new ArgumentNullException("input");
                }
                // Must run before the attributes are built, because the certificate digest, the
                // ESS attribute variant and AddSigner all read the digest algorithm it chooses.
                SetDigestAlgorithm();
                Asn1EncodableVector signedAttributes = new Asn1EncodableVector();
                // The signing time is the moment of generation, encoded as UTCTime.
                signedAttributes.Add(new Asn1.Cms.Attribute(CmsAttributes.SigningTime, new DerSet(new DerUtcTime(DateTime.Now))));
                // The content type is the PKCS#7 data type (1.2.840.113549.1.7.1), which matches
                // the raw byte content wrapped below.
                signedAttributes.Add(new Asn1.Cms.Attribute(CmsAttributes.ContentType, new DerSet(new DerObjectIdentifier("1.2.840.113549.1.7.1"))));
                // Hashes the DER encoding of the signing certificate with the signature's own
                // digest; the ESS attribute built from it binds the signature to this exact
                // certificate, and VerifyCadesC recomputes the same hash.
                byte[] signingCertDigest = DigestUtilities.CalculateDigest(signingParameters.DigestAlgorithm.GetOid(), signingParameters.SigningCertificate.GetEncoded());
                var hashAlg = new AlgorithmIdentifier(new DerObjectIdentifier(signingParameters.DigestAlgorithm.GetOid()));
                EssCertIDv2 cidV2 = new EssCertIDv2(hashAlg, signingCertDigest);
                AttributeTable signedAttrs = new AttributeTable(signedAttributes);
                // SHA1 gets the version 1 SigningCertificate, whose ESSCertID holds only a hash.
                // Other digests need SigningCertificateV2, whose EssCertIDv2 names the hash
                // algorithm; this matches VerifyCadesC, which hashes with SHA-1 for version 1 and
                // with the named algorithm for version 2.
                if (this.signingParameters.DigestAlgorithm == DigestAlgorithm.SHA1)
                {
                    // AttributeTable.Add returns a new table rather than changing the existing
                    // one, hence the reassignment.
                    signedAttrs = signedAttrs.Add(PkcsObjectIdentifiers.IdAASigningCertificate, new SigningCertificate(new EssCertID(signingCertDigest)));
                }
                else
                {
                    signedAttrs = signedAttrs.Add(PkcsObjectIdentifiers.IdAASigningCertificateV2, new SigningCertificateV2(cidV2));
                }
                signedAttributesTable = signedAttrs;
                CmsSignedDataGenerator generator = new CmsSignedDataGenerator();
                // The signer carries both attribute tables, so anything set in
                // unsignedAttributesTable before the call ends up in the SignerInfo.
                generator.AddSigner(privateKey, signingParameters.SigningCertificate, signingParameters.DigestAlgorithm.GetOid(), signedAttributesTable, unsignedAttributesTable);
                // certChain keeps the enumeration order of CertificateChain; the same array later
                // drives the certificate store, the OCSP requests and CadesCGenerator.
                X509Certificate[] certChain = new X509Certificate[signingParameters.CertificateChain.Count];
                if (signingParameters.CertificateChain != null)
                {
                    int i = 0;
                    foreach (var cert in signingParameters.CertificateChain)
                    {
                        // The chain member whose subject equals the signing certificate's issuer
                        // becomes CACertificate; when several match, the last one enumerated wins.
                        if (cert.SubjectDN.Equals(signingParameters.SigningCertificate.IssuerDN))
                        {
                            signingParameters.CACertificate = cert;
                        }
                        certChain[i] = cert;
                        i++;
                    }
                }
                // Every chain certificate is embedded in the SignedData certificate set.
                var store = MakeCertStore(certChain);
                generator.AddCertificates(store);
                CmsProcessableByteArray content = new CmsProcessableByteArray(input);
                // Passing true encapsulates input in the message, which is what VerifyCMS later
                // extracts as signedData.
                CmsSignedData messageCms = generator.Generate(content, true);
                byte[] tspResp = null;
                Asn1.Cms.Attribute signerCert = null;
                // This path only proceeds with a ResponceFolder, since the TSP response, the TSA
                // certificate and every OCSP response are written there; without it an
                // ArgumentNullException naming ResponceFolder is thrown at the end.
                if (!string.IsNullOrEmpty(signingParameters.ResponceFolder))
                {
                    if (signingParameters.TSPurl == null)
                    {
                        throw new ArgumentNullException("tsp url");
                    }
                    // The timestamp request covers the hash that the generator reports through
                    // GetMessageHash, under the signature's digest algorithm OID.
                    byte[] tspRequest = CreateTspRequest(generator.GetMessageHash(), signingParameters.DigestAlgorithm.GetOid());
                    if (tspRequest != null)
                    {
                        // Each network exchange in this method creates and disposes its own
                        // HttpClient.
                        using (var httpClient = new HttpClient())
                        {
                            var requestContent = new ByteArrayContent(tspRequest);
                            requestContent.Headers.ContentType = new MediaTypeHeaderValue("application/timestamp-query");

                            // Blocks the calling thread on Result until the TSA answers.
                            var httpResponse = httpClient.PostAsync(signingParameters.TSPurl, requestContent).Result;

                            // A non-success HTTP status aborts generation; the outer catch turns
                            // this into a plain Exception.
                            if (!httpResponse.IsSuccessStatusCode)
                            {
                                throw new Exception($"Ошибка TSP: {httpResponse.StatusCode}");
                            }

                            var tspResponse = httpResponse.Content.ReadAsByteArrayAsync().Result;
                            // Validate checks the response against the request it answers and
                            // throws when they do not correspond, so a mismatched token never
                            // reaches the message.
                            TimeStampResponse response = new TimeStampResponse(tspResponse);
                            response.Validate(new TimeStampRequest(tspRequest));
                            // The encoded token, not the whole response, is what CadesCGenerator
                            // receives.
                            tspResp = new byte[response.TimeStampToken.GetEncoded().Length];

                            Array.Copy(response.TimeStampToken.GetEncoded(), tspResp, response.TimeStampToken.GetEncoded().Length);
                            // The version 1 signing-certificate attribute from the response is
                            // preferred; otherwise the version 2 one is taken, which may itself be
                            // null.
                            if (response.signercertV1 != null)
                            {
                                signerCert = response.signercertV1;
                            }
                            else
                            {
                                signerCert = response.signercertV2;
                            }
                            // The whole raw response is saved under a fixed name, so each run
                            // replaces the previous file in that folder.
                            File.WriteAllBytes(signingParameters.ResponceFolder + "//tspResp.tsp", tspResponse);
                            // Without a caller-supplied TSA certificate, it is taken from the
                            // token's embedded certificates by SignerID; if the token carries
                            // none, ArgumentNullException stops generation.
                            if (signingParameters.TSPCertificate == null)
                            {
                                signingParameters.TSPCertificate = GetTsaCertificate(response);
                            }
                            if (signingParameters.TSPCertificate == null)
                            {
                                throw new ArgumentNullException("TSPCertificate");
                            }
                            // The TSA certificate file name includes its serial number, so
                            // certificates from different TSAs do not overwrite each other.
                            File.WriteAllBytes(signingParameters.ResponceFolder + "//tspCert" + signingParameters.TSPCertificate.SerialNumber.ToString() + ".cer", signingParameters.TSPCertificate.GetEncoded());
                        }
                    }

                    // One slot per chain certificate whose serial differs from the signer's. For
                    // example, a chain of signer, CA and root yields two slots; certificates are
                    // compared by serial number alone.
                    BasicOcspResp[] responses = new BasicOcspResp[certChain.Count(c => !c.SerialNumber.Equals(signingParameters.SigningCertificate.SerialNumber))];
                    int j = 0;
                    // Each non-signer chain certificate is queried at the single OCSPUrl, and its
                    // response is saved as ocspResp followed by the certificate serial.
                    foreach (var ocspRequestCert in certChain)
                    {
                        if (!ocspRequestCert.SerialNumber.Equals(signingParameters.SigningCertificate.SerialNumber))
                        {
                            byte[] ocspRequest = CreateOCSPRequest(ocspRequestCert, signingParameters.DigestAlgorithm.GetOid(), signingParameters.SignatureAlgorithm.GetOid());
                            if (ocspRequest != null)
                            {
                                using (var httpClient = new HttpClient())
                                {
                                    var requestContent = new ByteArrayContent(ocspRequest);
                                    requestContent.Headers.ContentType = new MediaTypeHeaderValue("application/ocsp-request");

                                    var httpResponse = httpClient.PostAsync(signingParameters.OCSPUrl, requestContent).Result;

                                    if (!httpResponse.IsSuccessStatusCode)
                                    {
                                        throw new Exception($"Ошибка OCSP: {httpResponse.StatusCode}");
                                    }

                                    var ocspResponse = httpResponse.Content.ReadAsByteArrayAsync().Result;
                                    var resp = new OcspResp(ocspResponse);
                                    // The cast throws for a response body that is not a basic OCSP
                                    // response, and the outer catch then ends generation.
                                    var basicResponse = (BasicOcspResp)resp.GetResponseObject();
                                    responses[j] = basicResponse;
                                    j++;
                                    File.WriteAllBytes(signingParameters.ResponceFolder + "//ocspResp" + ocspRequestCert.SerialNumber.ToString() + ".ocsp", ocspResponse);
                                }
                            }
                        }
                    }
                    signingParameters.includeOCSPandTSPcertInCertReference = false;
                    if (signingParameters.includeOCSPandTSPcertInCertReference)
                    {
                        byte[] ocspRequest = CreateOCSPRequest(signingParameters.TSPCertificate, signingParameters.DigestAlgorithm.GetOid(), signingParameters.SignatureAlgorithm.GetOid());
                        if (ocspRequest != null)
                        {
                            using (var httpClient = new HttpClient())
                            {
                                var requestContent = new ByteArrayContent(ocspRequest);
                                requestContent.Headers.ContentType = new MediaTypeHeaderValue("application/ocsp-request");

                                var httpResponse = httpClient.PostAsync(signingParameters.OCSPUrl, requestContent).Result;

                                if (!httpResponse.IsSuccessStatusCode)
                                {
                                    throw new Exception($"Ошибка OCSP: {httpResponse.StatusCode}");
                                }

                                var ocspResponse = httpResponse.Content.ReadAsByteArrayAsync().Result;
                                var resp = new OcspResp(ocspResponse);
                                var basicResponse = (BasicOcspResp)resp.GetResponseObject();
                                responses[j] = basicResponse;
                                j++;
                                File.WriteAllBytes(signingParameters.ResponceFolder + "//ocspRespForTsp" + signingParameters.TSPCertificate.SerialNumber.ToString() + ".ocsp", ocspResponse);
                                if (signingParameters.OCSPCertificate == null)
                                {
                                    X509Certificate[] certs = basicResponse.GetCerts();
                                    if (certs != null && certs.Length > 0)
                                    {
                                        signingParameters.OCSPCertificate = certs[0];
                                        File.WriteAllBytes(signingParameters.ResponceFolder + "//ocspCert" + signingParameters.OCSPCertificate.SerialNumber.ToString() + ".cer", signingParameters.OCSPCertificate.GetEncoded());
                                    }
                                }
                            }
                        }
                        j++;

                        string ocspUrl = GetOCSPUrl(signingParameters.OCSPCertificate, signingParameters.CACertificate);

                        byte[] ocspRequestSign = CreateOCSPRequest(signingParameters.OCSPCertificate, signingParameters.DigestAlgorithm.GetOid(), signingParameters.SignatureAlgorithm.GetOid());
                        if (ocspRequestSign != null)
                        {
                            using (var httpClient = new HttpClient())
                            {
                                var requestContent = new ByteArrayContent(ocspRequestSign);
                                requestContent.Headers.ContentType = new MediaTypeHeaderValue("application/ocsp-request");

                                var httpResponse = httpClient.PostAsync(signingParameters.OCSPUrl, requestContent).Result;

                                if (!httpResponse.IsSuccessStatusCode)
                                {
                                    throw new Exception($"Ошибка OCSP: {httpResponse.StatusCode}");
                                }

                                var ocspResponse = httpResponse.Content.ReadAsByteArrayAsync().Result;
                                var resp = new OcspResp(ocspResponse);
                                var basicResponse = (BasicOcspResp)resp.GetResponseObject();
                                responses[j] = basicResponse;
                                j++;
                                File.WriteAllBytes(signingParameters.ResponceFolder + "//ocspRespForOcsp" + signingParameters.OCSPCertificate.SerialNumber.ToString() + ".ocsp", ocspResponse);
                            }
                        }
                    }
                    // SetOCSP stores the collected responses in signingParameters; CadesCGenerator
                    // then reads them back through OcspResponses together with CrlStore_.
                    signingParameters.SetOCSP(responses);
                    CadesCGenerator gen = new CadesCGenerator(signingParameters.OcspResponses, signingParameters.CrlStore_);
                    // CreateCadesC receives the signed message, the token bytes, the TSA
                    // signing-certificate attribute, the digest name and the chain, and returns
                    // the message that becomes the result.
                    messageCms = gen.CreateCadesC(messageCms, tspResp, signerCert, signingParameters.DigestAlgorithm.GetName(), certChain);
                    // The content type is taken from the rebuilt message, not the first one.
                    contentType = messageCms.SignedContentTypeOid;
                    message = messageCms.GetEncoded();
                }
                else
                {
                    throw new ArgumentNullException("ResponceFolder");
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }

            return message;
        }
        /// <summary>
        /// Reads the Authority Information Access extension of ocspCert and returns the location of
        /// the first OCSP access description, or null when none is listed.
        /// </summary>
        internal static string GetOCSPUrl(X509Certificate ocspCert, X509Certificate issuerCert)
        {
            AuthorityInformationAccess authorityInformationAccess = AuthorityInformationAccess.GetInstance(
                ocspCert.GetExtension(X509Extensions.AuthorityInfoAccess).GetParsedValue());
            AccessDescription[] accessDescription = authorityInformationAccess.GetAccessDescriptions();

            string url = null;
            foreach (AccessDescription ad in accessDescription)
            {
                if (ad.AccessMethod.Equals(AccessDescription.IdADOcsp))
                {
                    // Reads the access location as an IA5String, which is how a URI general name
                    // stores its value.
                    url = DerIA5String.GetInstance(ad.AccessLocation.Name).GetString();
                    break;
                }
            }
            return url;
        }
        /// <summary>
        /// Builds a DER-encoded OCSP request for one certificate. The CertificateID combines the
        /// issuer name, the certificate's Authority Key Identifier (null when the extension or its
        /// key identifier is absent) and the serial, using the given digest. A null certificate
        /// throws ArgumentNullException before any work starts.
        /// </summary>
        private byte[] CreateOCSPRequest(X509Certificate cert, string digestAlgorithm, string signAlgorithm)
        {
            OCSPHelper helper = new OCSPHelper();
            OcspReq request = null;
            byte[] result = null;
            if (cert == null)
            {
                throw new ArgumentNullException();
            }
            byte[] keyId = null;
            try
            {
                // GetExtensionValue returns the extension wrapped in an OCTET STRING, so the
                // octets are parsed again to reach the AuthorityKeyIdentifier structure.
                Asn1OctetString extAuthKeyIdentDer = cert.GetExtensionValue(X509Extensions.AuthorityKeyIdentifier);
                if (extAuthKeyIdentDer != null)
                {
                    AuthorityKeyIdentifier authKeyIdentifier = AuthorityKeyIdentifier.GetInstance(
                    Asn1Object.FromByteArray(extAuthKeyIdentDer.GetOctets()));
                    if (authKeyIdentifier.GetKeyIdentifier() != null)
                    {
                        keyId = authKeyIdentifier.GetKeyIdentifier();
                    }
                }
                X509Name name = cert.IssuerDN;
                CertificateID id = helper.CreateCertificateID(digestAlgorithm, keyId, name, cert.SerialNumber);
                OcspReqGenerator requestGenerator = new OcspReqGenerator();
                requestGenerator.AddRequest(id);
                // The requestor name is the subject of the certificate being queried.
                requestGenerator.SetRequestorName(cert.SubjectDN);
                if (cert != null)
                {
                    // The request is signed with this object's privateKey, and the queried
                    // certificate is attached as the requestor certificate.
                    request = requestGenerator.Generate(signAlgorithm, privateKey, new X509Certificate[] { cert });

                }
                else
                {
                    request = requestGenerator.Generate();
                }
                result = request.GetEncoded();
            }
            catch (Exception)
            {
                throw;
            }
            return result;
        }
        /// <summary>
        /// Produces an encapsulated SignedData with signing time, content type and an ESS
        /// signing-certificate attribute, and makes no network calls. Its attribute logic mirrors
        /// GenerateC, except that the ESS attribute is added to the vector before the table is
        /// built. Failures are rethrown as a plain Exception with a prefixed message.
        /// </summary>
        private byte[] GenerateB()
        {
            byte[] message = null;
            try
            {
                if (signingParameters == null)
                {
                    throw new ArgumentNullException("signingParameters");
                }
                if (privateKey == null)
                {
                    throw new ArgumentNullException("privateKey");
                }
                if (input == null)
                {
                    throw new ArgumentNullException("input");
                }
                SetDigestAlgorithm();
                Asn1EncodableVector signedAttributes = new Asn1EncodableVector();
                signedAttributes.Add(new Asn1.Cms.Attribute(CmsAttributes.SigningTime, new DerSet(new DerUtcTime(DateTime.Now))));
                signedAttributes.Add(new Asn1.Cms.Attribute(CmsAttributes.ContentType, new DerSet(new DerObjectIdentifier("1.2.840.113549.1.7.1"))));
                // Same certificate digest as in GenerateC, taken under the algorithm
                // SetDigestAlgorithm just chose.
                byte[] signingCertDigest = DigestUtilities.CalculateDigest(signingParameters.DigestAlgorithm.GetOid(), signingParameters.SigningCertificate.GetEncoded());
                var hashAlg = new AlgorithmIdentifier(new DerObjectIdentifier(signingParameters.DigestAlgorithm.GetOid()));
                EssCertIDv2 cidV2 = new EssCertIDv2(hashAlg, signingCertDigest);
                // The version 2 attribute value is built up front but only used when the digest is
                // not SHA1.
                SigningCertificateV2 sc2Attr = new SigningCertificateV2(new[] { cidV2 });
                if (this.signingParameters.DigestAlgorithm == DigestAlgorithm.SHA1)
                {
                    signedAttributes.Add(new Asn1.Cms.Attribute(PkcsObjectIdentifiers.IdAASigningCertificate, new DerSet(new SigningCertificate(new EssCertID(signingCertDigest)))));
                }
                else
                {
                    signedAttributes.Add(new Asn1.Cms.Attribute(PkcsObjectIdentifiers.IdAASigningCertificateV2, new DerSet(sc2Attr)));
                }
                AttributeTable signedAttrs = new AttributeTable(signedAttributes);
                signedAttributesTable = signedAttrs;
                CmsSignedDataGenerator generator = new CmsSignedDataGenerator();
                generator.AddSigner(privateKey, signingParameters.SigningCertificate, signingParameters.DigestAlgorithm.GetOid(), signedAttributesTable, unsignedAttributesTable);
                // Unlike GenerateC, the chain is copied without picking out a CA certificate.
                X509Certificate[] certChain = new X509Certificate[signingParameters.CertificateChain.Count];
                if (signingParameters.CertificateChain != null)
                {
                    int i = 0;
                    foreach (var cert in signingParameters.CertificateChain)
                    {
                        certChain[i] = cert;
                        i++;
                    }
                }

                var store = MakeCertStore(certChain);
                generator.AddCertificates(store);
                CmsProcessableByteArray content = new CmsProcessableByteArray(input);
                // Passing true encapsulates input, so a verifier can read the content back from
                // the message.
                CmsSignedData messageCms = generator.Generate(content, true);
                contentType = messageCms.SignedContentTypeOid;
                message = messageCms.GetEncoded();
            }
            catch (Exception ex)
            {
                throw new Exception("Ошибка при создании сообщения " + ex.Message);
            }
            return message;
        }

        /// <summary>
        /// Verifies without a fallback certificate, so each signer's certificate must be embedded
        /// in the message.
        /// </summary>
        public bool VerifyCMS()
        {
            return VerifyCMS((X509Certificate)null);
        }

        /// <summary>
        /// Checks the CMS message in input. It returns true as soon as one signer's signature
        /// verifies and all of that signer's timestamp checks pass. It returns false when no signer
        /// verifies, including a message with no signers. Timestamp problems throw instead of
        /// returning false, and signerCert is used only when the message does not embed the
        /// signer's certificate.
        /// </summary>
        public bool VerifyCMS(X509Certificate signerCert)
        {
            bool result = false;
            // CAdES-C messages must go through VerifyCadesC.
            if (cadesType == 2)
            {
                throw new Exception("Use VerifyCadesC method");
            }
            if (input == null)
            {
                throw new ArgumentNullException("input");
            }
            verificationResult = new CadesVerificationResult();
            CmsSignedDataParser parser = new CmsSignedDataParser(input);
            CmsTypedStream typedStream = parser.GetSignedContent();
            if (typedStream != null)
            {
                // The content is copied first and the stream drained, because the streaming parser
                // can only reach the certificates and signer infos that follow the content once
                // the content has been read through.
                signedData = StreamToByteArray(typedStream.ContentStream);
                typedStream.Drain();
            }

            // These reads must follow the drain above.
            IStore<X509Certificate> allCerts = parser.GetCertificates();
            SignerInformationStore signerInfos = parser.GetSignerInfos();

            try
            {
                if (input == null)
                {
                    throw new ArgumentNullException();
                }
                // A second, full parse fills cmsCerts and contentType; any parse failure is
                // rethrown with a prefixed message.
                CmsSignedData messageCms = new CmsSignedData(input);
                IStore<X509Certificate> certsStore = messageCms.GetCertificates();
                cmsCerts = messageCms.input_certs;
                contentType = messageCms.SignedContentTypeOid;
                SignerInformationStore repInformation = messageCms.GetSignerInfos();
            }
            catch (Exception ex)
            {
                throw new Exception("Неверные данные " + ex.Message);
            }
            foreach (Object obj in signerInfos.GetSigners())
            {
                SignerVerificationResult signerResult = new SignerVerificationResult();
                verificationResult.Signers.Add(signerResult);
                SignerInformation signer = (SignerInformation)obj;
                // Takes the first embedded certificate matching the SignerID. When nothing
                // matches, Current is expected to be null, which triggers the signerCert fallback
                // below.
                IEnumerator<X509Certificate> signersCerts = allCerts
                        .EnumerateMatches(signer.SignerID).GetEnumerator();
                signersCerts.MoveNext();
                X509Certificate cert = signersCerts.Current;
                if (cert == null)
                {
                    if (signerCert != null)
                    {
                        cert = signerCert;
                    }
                    else
                    {
                        // No embedded certificate and no fallback ends verification with an
                        // exception.
                        throw new ArgumentNullException("signerCert");
                    }
                }
                if (signer.Verify(cert))
                {
                    signerResult.IsSignatureValid = true;
                    signerResult.SignatureAlgorithm = signer.EncryptionAlgOid;
                    signerResult.SignerCertificate = cert;
                    signerResult.DigestAlgorithm = signer.DigestAlgOid;
                    // Only a UTCTime signing time is read here, so a GeneralizedTime signing time
                    // leaves SigningTime unset for the comparison with the timestamp below.
                    if (signer.SignedAttributes != null)
                    {
                        signedAttributesTable = signer.SignedAttributes;

                        Asn1EncodableVector encodableVector = signedAttributesTable.ToAsn1EncodableVector();
                        foreach (Asn1.Cms.Attribute v in encodableVector)
                        {
                            if (v.AttrType.GetID() == CmsAttributes.SigningTime.GetID())
                            {
                                if (v.AttrValues[0] is Asn1UtcTime asn1UtcTime)
                                {
                                    signerResult.SigningTime = asn1UtcTime.ToDateTime();
                                }
                            }
                        }
                    }
                    // Once unsigned attributes are present, a missing signature timestamp
                    // attribute throws rather than returning false.
                    if (signer.UnsignedAttributes != null)
                    {
                        unsignedAttributesTable = signer.UnsignedAttributes;
                        if (unsignedAttributesTable != null)
                        {
                            Asn1.Cms.Attribute tspToken = unsignedAttributesTable[PkcsObjectIdentifiers.IdAASignatureTimeStampToken];
                            if (tspToken != null)
                            {
                                signerResult.HasTimestampToken = true;
                                foreach (Asn1Encodable v in tspToken.AttrValues)
                                {
                                    // Each value of the timestamp attribute is re-encoded and
                                    // parsed as its own SignedData token.
                                    CmsSignedData tokenData = new CmsSignedData(v.GetEncoded());

                                    var token = new TimeStampToken(tokenData);
                                    var tokenInfo = token.TimeStampInfo;
                                    var tokenCertStore = token.GetCertificates();
                                    var allSelector = new AllCertificatesSelector();
                                    var certlist = tokenCertStore.EnumerateMatches(allSelector);
                                    if (certlist != null)
                                    {
                                        foreach (var certificate in certlist)
                                        {
                                            // Diagnostic output only: lists the subject, serial
                                            // and validity period of every certificate in the
                                            // token.
                                            Console.WriteLine($"subject  {certificate.SubjectDN}");
                                            Console.WriteLine($"serial: {certificate.SerialNumber}");
                                            Console.WriteLine($"date: {certificate.NotBefore} - {certificate.NotAfter}");
                                        }
                                    }
                                    X509Certificate tsaCert = null;
                                    foreach (var sig in tokenData.GetSignerInfos().GetSigners())
                                    {

                                        // The token's certificates are collected again for each of
                                        // its signer infos.
                                        var tokenCerts = new List<X509Certificate>();
                                        foreach (var c in tokenData.GetCertificates().EnumerateMatches(allSelector))
                                        {
                                            tokenCerts.Add(c);
                                        }
                                        // A token without certificates falls back to
                                        // signingParameters.TSPCertificate, which must match the
                                        // SignerID by serial and issuer or an ArgumentException is
                                        // thrown; with no fallback set, tsaCert stays null.
                                        if (tokenCerts.Count == 0)
                                        {
                                            if (signingParameters.TSPCertificate != null)
                                            {
                                                if (signingParameters.TSPCertificate.SerialNumber.Equals(sig.SignerID.SerialNumber) && signingParameters.TSPCertificate.IssuerDN.Equivalent(sig.SignerID.Issuer))
                                                {
                                                    tsaCert = signingParameters.TSPCertificate;
                                                }
                                                else
                                                {
                                                    throw new ArgumentException("Bad cert", "TSPCertificate");
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Among embedded certificates, the first one matching
                                            // the token signer's serial and issuer is used.
                                            foreach (var candidate in tokenCerts)
                                            {
                                                if (candidate.SerialNumber.Equals(sig.SignerID.SerialNumber) && candidate.IssuerDN.Equivalent(sig.SignerID.Issuer))
                                                {
                                                    tsaCert = candidate;
                                                    Console.WriteLine("TSA: " + candidate.SubjectDN?.ToString());
                                                    break;
                                                }
                                            }
                                        }
                                        // A TSA signature that does not verify throws rather than
                                        // making the method return false.
                                        if (!sig.Verify(tsaCert))
                                        {
                                            throw new ArgumentException("Verifying TSP signature fail");
                                        }

                                        signerResult.IsSignatureTimestampValid = true;
                                        signerResult.TimestampAuthority = sig.SignerID.Issuer.ToString();
                                        // The time of the stamp is the token's genTime.
                                        var genTime = tokenInfo.TstInfo.GenTime;
                                        if (genTime != null)
                                        {
                                            if (genTime is Asn1GeneralizedTime generalizedTime)
                                            {
                                                DateTime? timestamp = generalizedTime.ToDateTime();
                                                DateTime? signingTime = signerResult.SigningTime;
                                                if (timestamp != null)
                                                {

                                                    // A lifted comparison with a null side is false, so
                                                    // a missing signing time counts as valid. For
                                                    // example, a signing time of 10:05 against a genTime
                                                    // of 10:00 throws, while 09:55 passes.
                                                    if (signingTime > timestamp)
                                                    {
                                                        signerResult.IsTimestampValid = false;
                                                        throw new Exception("Error checking TSA: signing time lates TSA");
                                                    }
                                                    else
                                                    {
                                                        signerResult.IsTimestampValid = true;
                                                    }
                                                }
                                                signerResult.TimestampDate = (DateTime)timestamp;
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                throw new ArgumentException("TSP is absent in message");
                            }
                        }
                    }
                    // The first signer that verifies ends the loop, so any further signers are not
                    // examined.
                    result = true;
                    break;
                }
                else
                {
                    // This signer failed; the loop moves on to the next one.
                    result = false;
                }
            }
            return result;
        }
        /// <summary>
        /// Checks a CAdES-C message passed as an argument, not the input field. Each signer gets
        /// its own result; its problems go to its Errors and Warnings, and exceptions inside a
        /// signer become error entries without stopping the other signers. It returns true when
        /// every signer has no errors and a RootCertificate. A message with no signers also returns
        /// true, since All holds over an empty list.
        /// </summary>
        public bool VerifyCadesC(byte[] input)
        {
            this.verificationResult = new CadesVerificationResult();

            if (input == null || input.Length == 0)
            {
                throw new ArgumentNullException("input");
            }

            try
            {
                // A message that fails to parse is caught by the outer handler, recorded in
                // verificationResult.Errors, and makes the method return false.
                CmsSignedData cms = new CmsSignedData(input);
                SignerInformationStore signers = cms.GetSignerInfos();
                var allCerts = new List<X509Certificate>(
                    cms.GetCertificates().EnumerateMatches(new AllCertificatesSelector()));

                foreach (SignerInformation si in signers.GetSigners())
                {
                    SignerVerificationResult signerResult = new SignerVerificationResult();
                    this.verificationResult.Signers.Add(signerResult);

                    try
                    {
                        // The signer certificate is looked up among the embedded certificates by
                        // issuer and serial, then in validationParameters.SignerCertificate if
                        // that one matches the same pair; otherwise the signer gets an error and
                        // the remaining checks are skipped.
                        SignerID sid = si.SignerID;

                        // --- Находим сертификат подписанта ---
                        X509Certificate signerCert = allCerts.FirstOrDefault(c =>
                            c.IssuerDN.Equivalent(sid.Issuer) &&
                            c.SerialNumber.Equals(sid.SerialNumber));

                        // Если не нашли — пробуем из внешних параметров
                        if (signerCert == null &&
                            this.validationParameters.SignerCertificate != null &&
                            this.validationParameters.SignerCertificate.IssuerDN.Equivalent(sid.Issuer) &&
                            this.validationParameters.SignerCertificate.SerialNumber.Equals(sid.SerialNumber))
                        {
                            signerCert = this.validationParameters.SignerCertificate;
                        }

                        if (signerCert == null)
                        {
                            signerResult.Errors.Add("Сертификат подписанта не найден.");
                            // Skipping the remaining checks still leaves an error on this signer,
                            // so the method returns false.
                            continue;
                        }

                        // These fields are filled before the signature check, so they are present
                        // even when verification fails.
                        signerResult.SignerCertificate = signerCert;
                        signerResult.SignatureAlgorithm = si.EncryptionAlgOid;
                        signerResult.DigestAlgorithm = si.DigestAlgOid;
                        // --- Проверка подписи ---
                        if (!si.Verify(signerCert))
                        {
                            signerResult.Errors.Add("Проверка подписи не удалась.");
                            continue;
                        }

                        signerResult.IsSignatureValid = true;
                        // The chain is built only after the signature verifies; it fills
                        // CertificateChain, IssuerCertificate and RootCertificate, which the
                        // certificate references and the validity check at the timestamp time use
                        // later.
                        BuildCertificateChain(signerResult, this.validationParameters);


                        // The version 2 ESS attribute is checked first. The first EssCertIDv2's
                        // hash is recomputed over the signer certificate with the algorithm the
                        // attribute names, and a mismatch throws, which the catch below records as
                        // a signer error.
                        if (si.SignedAttributes?[PkcsObjectIdentifiers.IdAASigningCertificateV2]?.AttrType.GetID() ==
                         PkcsObjectIdentifiers.IdAASigningCertificateV2.GetID())
                        {
                            EssCertIDv2 essCertV2 =
                         SigningCertificateV2.GetInstance(
                           (Asn1Sequence)si.SignedAttributes?[PkcsObjectIdentifiers.IdAASigningCertificateV2].AttrValues[0]
                         ).GetCerts()[0];
                            byte[] expected = essCertV2.GetCertHash();
                            byte[] actual = DigestUtilities.CalculateDigest(
                              essCertV2.HashAlgorithm.Algorithm.Id,
                              signerResult.SignerCertificate.GetEncoded());

                            if (!Arrays.AreEqual(actual, expected))
                            {
                                throw new ArgumentException(
                                  "Signing certificate doesn\u0027t match the ESS information.");
                            }
                        }
                        else if (si.SignedAttributes?[PkcsObjectIdentifiers.IdAASigningCertificate]?.AttrType.GetID() ==
                         PkcsObjectIdentifiers.IdAASigningCertificate.GetID())
                        {
                            // The version 1 attribute carries no algorithm, so the signer
                            // certificate is hashed with SHA-1 and compared with the first
                            // ESSCertID.
                            byte[] expected =
                         SigningCertificate.GetInstance(
                           (Asn1Sequence)si.SignedAttributes?[PkcsObjectIdentifiers.IdAASigningCertificate].AttrValues[0]
                         ).GetCerts()[0].GetCertHash();
                            byte[] actual = DigestUtilities.CalculateDigest(
                              DigestAlgorithm.SHA1.GetOid(),
                              signerResult.SignerCertificate.GetEncoded());

                            if (!Arrays.AreEqual(actual, expected))
                            {
                                throw new ArgumentException(
                                  "Signing certificate doesn\u0027t match the ESS information.");
                            }
                        }

                        // --- SigningTime ---
                        Asn1.Cms.Attribute st = si.SignedAttributes?[PkcsObjectIdentifiers.Pkcs9AtSigningTime];
                        // The signing time is accepted as UTCTime or GeneralizedTime; it stays
                        // null when the attribute is absent, which later makes the time
                        // comparisons false.
                        if (st != null)
                        {
                            if (st.AttrValues[0] is DerUtcTime dut) signerResult.SigningTime = dut.ToDateTime();
                            if (st.AttrValues[0] is Asn1UtcTime aut) signerResult.SigningTime = aut.ToDateTime();
                            if (st.AttrValues[0] is Asn1GeneralizedTime gt) signerResult.SigningTime = gt.ToDateTime();
                        }

                        // --- CAdES-C: Unsigned attributes ---
                        AttributeTable unsignedAttrs = si.UnsignedAttributes;
                        // CAdES-C needs unsigned attributes, so their absence is an error and the
                        // rest of the checks are skipped.
                        if (unsignedAttrs == null)
                        {
                            signerResult.Errors.Add("Отсутствуют неподписанные атрибуты (CAdES-C).");
                            continue;
                        }

                        // --- Ссылки на сертификаты ---
                        Asn1.Cms.Attribute certRefsAttr = unsignedAttrs[PkcsObjectIdentifiers.IdAAEtsCertificateRefs];
                        // A missing certificate-refs attribute is recorded as an error, but the
                        // revocation and timestamp checks still run.
                        if (certRefsAttr == null)
                        {
                            signerResult.Errors.Add("Атрибут 'complete-certificate-refs' отсутствует.");
                        }
                        else
                        {
                            signerResult.HasCompleteCertificateRefs = true;

                            // A reference may be satisfied by the built chain, by
                            // ExtraCertificates, or by any readable .cer file in
                            // ExtraCertificatesDirectory; unreadable files are skipped without a
                            // message.
                            var available = new OrderedUniqueCertificateList();
                            available.AddRange(signerResult.CertificateChain);
                            available.AddRange(validationParameters.ExtraCertificates.Cast<X509Certificate>());

                            if (!string.IsNullOrEmpty(validationParameters.ExtraCertificatesDirectory) &&
                                Directory.Exists(validationParameters.ExtraCertificatesDirectory))
                            {
                                var parser = new X509CertificateParser();
                                foreach (string file in Directory.GetFiles(validationParameters.ExtraCertificatesDirectory, "*.cer"))
                                {
                                    try
                                    {
                                        X509Certificate cert = parser.ReadCertificate(File.ReadAllBytes(file));
                                        available.Add(cert);
                                    }
                                    catch { }
                                }
                            }

                            // Every OtherCertID is recorded in CertRefsID. When it names a hash
                            // algorithm, some available certificate's encoding must hash to the
                            // stored value, otherwise an error carrying the hex hash is added.
                            Asn1Sequence certRefsSeq = Asn1Sequence.GetInstance(certRefsAttr.AttrValues[0]);
                            for (int i = 0; i < certRefsSeq.Count; i++)
                            {
                                OtherCertID otherCertID = OtherCertID.GetInstance(certRefsSeq[i]);
                                signerResult.CertRefsID.Add(otherCertID);

                                DerObjectIdentifier algOid = otherCertID.OtherCertHash.HashAlgorithm?.Algorithm;
                                if (algOid != null)
                                {
                                    string algName = DigestUtilities.GetAlgorithmName(algOid);
                                    byte[] expectedHash = otherCertID.OtherCertHash.GetHashValue();

                                    bool found = false;
                                    foreach (X509Certificate candidate in available.ToList())
                                    {
                                        if (DigestUtilities.CalculateDigest(algName, candidate.GetEncoded()).SequenceEqual(expectedHash))
                                        {
                                            found = true;
                                            break;
                                        }
                                    }

                                    if (!found)
                                    {
                                        signerResult.Errors.Add("Certificate reference not found (hash " + BitConverter.ToString(expectedHash) + ")");
                                    }
                                }
                            }
                        }
                        // Derived from all errors so far, so an earlier failure such as a missing
                        // certificate-refs attribute also makes this false.
                        signerResult.IsCompleteCertificateRefsValid = signerResult.Errors.Count == 0;

                        // --- Ссылки на отзыв ---
                        Asn1.Cms.Attribute complRevRef = unsignedAttrs[PkcsObjectIdentifiers.IdAAEtsRevocationRefs] ?? throw new Exception("Атрибут 'complete-revocation-refs' отсутствует.");

                        signerResult.HasCompleteRevocationRefs = true;

                        // The attribute value is expected to be a DER sequence; any other encoding
                        // makes the cast throw, which is recorded as a signer error.
                        DerSequence seq = (DerSequence)complRevRef.AttrValues[0];

                        if (complRevRef != null && complRevRef.AttrValues.Count != 0)
                        {
                            // Fresh lists for each signer; each CrlOcspRef contributes its CRL
                            // identifiers, wrapped as CRLRef, and its OCSP response identifiers.
                            signerResult.ListCRL = new AList<CRLRef>();
                            signerResult.ListOcsp = new AList<OcspResponsesID>();
                            signerResult.HasCompleteRevocationRefs = true;
                            
                            for (var i = 0; i < seq.Count; i++)
                            {
                                CrlOcspRef aref = CrlOcspRef.GetInstance(seq[i]);

                                CrlListID crlids = aref?.CrlIDs;
                                OcspListID ocspids = aref?.OcspIDs;
                                if (crlids != null)
                                {
                                    foreach (CrlValidatedID crlid in crlids.GetCrls())
                                        signerResult.ListCRL.Add(new CRLRef(crlid));
                                }

                                if (ocspids != null)
                                {
                                    foreach (OcspResponsesID ocspid in ocspids.GetOcspResponses())
                                        signerResult.ListOcsp.Add(ocspid);
                                }
                            }

                            // CRL references are checked before OCSP references, and both set
                            // IsCompleteRevocationRefsValid, so the OCSP check decides its final
                            // value.
                            VerifyCrlsRevocationRefs(signerResult, validationParameters);

                            ValidateOCSPRevocationRefs(signerResult, validationParameters);
                            // Certificate references without any CRL or OCSP reference are an
                            // error; with no certificate references there is only a warning.
                            if (signerResult.CertRefsID.Count > 0)
                            {
                                if (signerResult.ListOcsp.Count == 0 && signerResult.ListCRL.Count == 0)
                                {
                                    signerResult.Errors.Add("В CompleteRevocationRefs отсутствуют ссылки на OCSP/CRL при наличии CompleteCertificateRefs.");
                                    signerResult.IsCertRefsMatchedToRevRefs = false;
                                }
                                else
                                {
                                    signerResult.IsCertRefsMatchedToRevRefs = true;
                                }
                            }
                            else
                            {
                                signerResult.Warnings.Add("В подписи отсутствуют ссылки на сертификаты (CompleteCertificateRefs).");
                            }


                            // --- Метка времени (TSP) ---
                            Asn1.Cms.Attribute tspAttr = unsignedAttrs[PkcsObjectIdentifiers.IdAASignatureTimeStampToken];
                            // The timestamp comes from the signature-timestamp attribute, or else
                            // from validationParameters.TsaToken; with neither, the signer's check
                            // ends with an error.
                            if (tspAttr == null)
                            {
                                if (this.validationParameters.TsaToken.Length != 0)
                                {
                                    signerResult.HasTimestampToken = true;
                                    byte[] tsaToken = this.validationParameters.TsaToken;
                                    // cms now holds the token's SignedData; the outer message has
                                    // already been read into signers and allCerts, so the signer
                                    // loop is unaffected.
                                    cms = new CmsSignedData(tsaToken);
                                }
                                else
                                {
                                    throw new Exception("Отсутствуют метка времени в сообщении и во внешних параметрах");
                                }
                            }
                            else
                            {

                                signerResult.HasTimestampToken = true;
                                Asn1Encodable nested = tspAttr.AttrValues[0];
                                cms = new CmsSignedData(nested.GetEncoded());
                            }

                            // TimestampDate is the token's genTime, which is later compared with
                            // the signing time and used as the check time for chain validity.
                            TimeStampToken tstToken = new TimeStampToken(cms);

                            TimeStampTokenInfo tstInfo = tstToken.TimeStampInfo;
                            signerResult.TimestampDate = tstInfo.TstInfo.GenTime.ToDateTime();

                            var tstCerts = tstToken.GetCertificates();
                            var selector = new AllCertificatesSelector();
                            tstCerts.EnumerateMatches(selector);

                            X509Certificate tspSignerCert = null;
                            // Only the token's first signer info is checked.
                            SignerInformation sgn = cms.GetSignerInfos().GetSigners()[0];
                            List<X509Certificate> matched = new List<X509Certificate>();
                            foreach (var c in cms.GetCertificates().EnumerateMatches(selector))
                                matched.Add(c);
                            // The TSA certificate is sought first among the token's certificates,
                            // then in validationParameters.TsaCertificate (which must match or
                            // ArgumentException is thrown), then in the .cer files of
                            // ServiceCertificateIncludedDirecory. With none of these sources
                            // available an exception is thrown; a directory with no matching file
                            // leaves tspSignerCert null.
                            if (matched.Count != 0)
                            {
                                foreach (var c in matched)
                                {
                                    if (c.SerialNumber.Equals(sgn.SignerID.SerialNumber) &&
                                        c.IssuerDN.Equivalent(sgn.SignerID.Issuer))
                                    {
                                        tspSignerCert = c;
                                        break;
                                    }
                                }
                            }
                            if (tspSignerCert == null)
                            {
                                if (this.validationParameters.TsaCertificate != null)
                                {
                                    if (this.validationParameters.TsaCertificate.SerialNumber.Equals(sgn.SignerID.SerialNumber) &&
                                        this.validationParameters.TsaCertificate.IssuerDN.Equivalent(sgn.SignerID.Issuer))
                                    {
                                        tspSignerCert = this.validationParameters.TsaCertificate;
                                    }
                                    else
                                    {
                                        throw new ArgumentException("Bad cert", "TsaCertificate");
                                    }
                                }
                                else if (!string.IsNullOrEmpty(validationParameters.ServiceCertificateIncludedDirecory) &&
                                         Directory.Exists(validationParameters.ServiceCertificateIncludedDirecory))
                                {
                                    foreach (string file in Directory.GetFiles(validationParameters.ServiceCertificateIncludedDirecory, "*.cer"))
                                    {
                                        try
                                        {
                                            X509Certificate cert = new X509CertificateParser().ReadCertificate(File.ReadAllBytes(file));
                                            if (cert.SerialNumber.Equals(sgn.SignerID.SerialNumber) &&
                                                cert.IssuerDN.Equivalent(sgn.SignerID.Issuer))
                                            {
                                                tspSignerCert = cert;
                                                break;
                                            }
                                        }
                                        catch { }
                                    }
                                }
                                else
                                {
                                    throw new Exception("Отсутствуют сертификат службы TSP в сообщении и во внешних параметрах");
                                }
                            }

                            // A failing TSA signature throws and becomes a signer error.
                            if (!sgn.Verify(tspSignerCert))
                                throw new ArgumentException("Verifying TSP signature fail");

                            signerResult.IsSignatureTimestampValid = true;
                            signerResult.TimestampAuthority = sgn.SignerID.Issuer.ToString();
                            // IsTimestampValid starts true and is only cleared with a warning, not
                            // an error, when the signing time is later. For example, a signing
                            // time of 12:01 against a timestamp of 12:00 adds a warning but does
                            // not change the return value.
                            signerResult.IsTimestampValid = true;
                         
                            DateTime? signingTime = signerResult?.SigningTime;
                            DateTime? timestampDate = signerResult?.TimestampDate;
                            if (signingTime > timestampDate)
                            {
                                signerResult.Warnings.Add($"SigningTime ({signingTime}) позже TimestampDate ({timestampDate}).");
                                signerResult.IsTimestampValid = false;
                            }

                            // Every chain certificate that is not self-issued must be valid at the
                            // timestamp time; one outside its NotBefore to NotAfter period
                            // produces only a warning.
                            foreach (X509Certificate cert in signerResult.CertificateChain)
                            {
                                if (!cert.IssuerDN.Equivalent(cert.SubjectDN))
                                {
                                    DateTime checkTime = (DateTime)timestampDate;
                                    if (cert.NotBefore > checkTime || cert.NotAfter < checkTime)
                                    {
                                        signerResult.Warnings.Add($"Сертификат {cert.SubjectDN} недействителен на момент {checkTime}.");
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception during this signer's checks is recorded as an error, and
                        // verification continues with the next signer.
                        signerResult.Errors.Add("Ошибка проверки подписанта: " + ex.Message);
                    }
                }

                // A signer counts only when its chain reached a root that the parameters supply.
                return this.verificationResult.Signers.All(s => s.Errors.Count == 0 && s.RootCertificate != null);
            }
            catch (Exception ex)
            {
                // Failures outside the signer loop, such as a message that does not parse, are
                // recorded on the overall result.
                this.verificationResult.Errors.Add("Ошибка при проверке: " + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Returns true only when the raw bytes parse as a basic OCSP response whose responder ID
        /// and producedAt both equal the reference's. Null, empty or unparseable bytes, or a
        /// response of another type, give false without an exception.
        /// </summary>
        private static bool ValidateOcspRef(OcspResponsesID ocspRef, byte[] ocspBytes)
        {
            if (ocspRef == null || ocspBytes == null || ocspBytes.Length == 0)
                return false;

            BasicOcspResp basicResp;
            try
            {
                var ocspResp = new OcspResp(ocspBytes);
                basicResp = (BasicOcspResp)ocspResp.GetResponseObject();
            }
            catch
            {
                return false;
            }

            var respId = basicResp.ResponderId;
            DateTime producedAt = basicResp.ProducedAt;

            var ocspIdentifier = ocspRef.OcspIdentifier;
            ResponderID responderId = ocspIdentifier.OcspResponderID;
            var respIdFromRef = new RespID(responderId);
            DateTime expectedProducedAt = ocspIdentifier.ProducedAt;
            bool idMatch = CompareResponderIds(responderId, respId.id);
            // DateTime equality is exact, so the stored time and the response's producedAt must
            // agree to the tick.
            bool dateMatch = producedAt.Equals(expectedProducedAt);
            return idMatch && dateMatch;
        }
        /// <summary>
        /// Compares by name when both IDs carry a name, and otherwise by key hash. An ID given by
        /// name against one given by key hash returns false, because one key hash is then null.
        /// </summary>
        private static bool CompareResponderIds(ResponderID id1, ResponderID id2)
    {
        if (id1 == null || id2 == null) return false;

        X509Name name1 = id1.Name;
        X509Name name2 = id2.Name;
        if (name1 != null && name2 != null)
        {
            return name1.Equals(name2);
        }

        byte[] keyHash1 = id1.GetKeyHash();
        byte[] keyHash2 = id2.GetKeyHash();
        return (keyHash1 != null && keyHash2 != null && Arrays.AreEqual(keyHash1, keyHash2));
    }
        /// <summary>
        /// Walks upward from the signer certificate through a pool made of ExtraCertificates and
        /// the .cer files in ServiceCertificateIncludedDirecory and ExtraCertificatesDirectory.
        /// Certificates embedded in the message are not in the pool. Problems never throw: they
        /// become warnings, and the chain built so far is stored.
        /// </summary>
        internal static void BuildCertificateChain(SignerVerificationResult signerResult, CadesCValidationParameters validationParameters)
        {

            var leaf = (X509Certificate)signerResult.SignerCertificate;
            var chain = new List<X509Certificate> { leaf };

            var pool = new List<X509Certificate>();

            foreach (X509Certificate c in validationParameters.ExtraCertificates)
                pool.Add(c);

            if (!string.IsNullOrEmpty(validationParameters.ServiceCertificateIncludedDirecory) && Directory.Exists(validationParameters.ServiceCertificateIncludedDirecory))
            {
                foreach (string file in Directory.GetFiles(validationParameters.ServiceCertificateIncludedDirecory, "*.cer"))
                {
                    X509CertificateParser parser = new X509CertificateParser();
                    try
                    {
                        var cert = parser.ReadCertificate(File.ReadAllBytes(file));
                        pool.Add(cert);
                    }
                    catch
                    { }
                }
            }

            if (!string.IsNullOrEmpty(validationParameters.ExtraCertificatesDirectory) && Directory.Exists(validationParameters.ExtraCertificatesDirectory))
            {
                foreach (string file in Directory.GetFiles(validationParameters.ExtraCertificatesDirectory, "*.cer"))
                {
                    X509CertificateParser parser = new X509CertificateParser();
                    try
                    {
                        var cert = parser.ReadCertificate(File.ReadAllBytes(file));
                        pool.Add(cert);
                    }
                    catch
                    { }
                }
            }


            var current = leaf;
            // The walk ends at a certificate whose issuer DN equals its subject DN, or earlier
            // when no issuer can be linked.
            while (!current.IssuerDN.Equivalent(current.SubjectDN))
            {
                // Candidates are certificates whose subject is the current issuer, plus reissued
                // variants that share the current subject and public key but have a different
                // issuer.
                var candidatesByIssuer = pool.Where(c => current.IssuerDN.Equivalent(c.SubjectDN))
                                             .ToList();

                var candidatesBySubjectAndKey = pool.Where(c =>
                                     current.SubjectDN.Equivalent(c.SubjectDN) &&
                                     current.GetPublicKey().Equals(c.GetPublicKey()) &&
                                     !current.IssuerDN.Equivalent(c.IssuerDN))
                             .ToList();
                candidatesByIssuer.AddRange(candidatesBySubjectAndKey);

                if (candidatesByIssuer.Count == 0)
                {
                    signerResult.Warnings.Add("Issuer not found for: " + current.SubjectDN?.ToString());
                    break;
                }

                bool linked = false;
                // The first candidate for which current.Verify(candidate) does not throw becomes
                // the next link; candidates that throw are skipped.
                foreach (var candidate in candidatesByIssuer)
                {
                    try
                    {
                        current.Verify(candidate); 

                        // A certificate already in the chain is not added again, but the walk
                        // still moves to it.
                        if (!chain.Contains(candidate))
                            chain.Add(candidate);

                        current = candidate;
                        linked = true;
                        if (candidatesBySubjectAndKey.Contains(candidate))
                        {
                            signerResult.Warnings.Add("Used reissued certificate (same subject/key, different issuer) for: " + current.SubjectDN?.ToString());
                        }
                        break;
                    }
                    catch
                    {
                    }
                }

                if (!linked)
                {
                    signerResult.Warnings.Add(
                        "None of the candidate issuers verified signature for: " + current.SubjectDN?.ToString());
                    break;
                }
            }

            // The chain starts with the signer certificate, so a second element, when present, is
            // its direct issuer.
            signerResult.CertificateChain = chain;
            if (chain.Count > 1)
                signerResult.IssuerCertificate = chain[1];

            // A root is accepted only if the last certificate is self-issued, verifies its own
            // signature, and is itself one of the pool certificates; otherwise RootCertificate
            // stays null and VerifyCadesC returns false for this signer.
            var last = chain[chain.Count - 1];
            if (last.IssuerDN.Equivalent(last.SubjectDN))
            {
                try
                {
                    last.Verify(last);
                    if (pool.Contains(last))
                        signerResult.RootCertificate = last;
                    else
                        signerResult.Warnings.Add("Root certificate is not among the trusted ones: " + last.SubjectDN?.ToString());
                }
                catch
                {
                    signerResult.Warnings.Add("Bad root signature");
                }
            }
        }
        /// <summary>
        /// Reads the stream to its end and returns all remaining bytes.
        /// </summary>
        internal static byte[] StreamToByteArray(Stream inStream)
        {
            byte[] bytes = Streams.ReadAll(inStream);

            return bytes;
        }
        /// <summary>
        /// Wraps the certificates in a BouncyCastle store; params lets callers pass either an array
        /// or individual certificates.
        /// </summary>
        internal static IStore<X509Certificate> MakeCertStore(params X509Certificate[] certs)
        {
            IList<X509Certificate> certList = new List<X509Certificate>();
            foreach (X509Certificate c in certs)
                certList.Add(c);
            return CollectionUtilities.CreateStore<X509Certificate>(certList);
        }
        /// <summary>
        /// Collects raw OCSP responses from validationParameters.OcspResponses and from every file
        /// of any extension in OCSPIncludedDirectory, then requires each OCSP reference to match at
        /// least one of them. No responses at all means a warning and an invalid result even when
        /// there are no OCSP references. With responses present and no references, the result is
        /// valid.
        /// </summary>
        internal static void ValidateOCSPRevocationRefs(SignerVerificationResult signerResult, CadesCValidationParameters validationParameters)
        {
            var providedResponses = new List<byte[]>();

            if (validationParameters.OcspResponses != null && validationParameters.OcspResponses.Count > 0)
            {
                providedResponses.AddRange(validationParameters.OcspResponses);
            }

            if (!string.IsNullOrEmpty(validationParameters.OCSPIncludedDirectory) &&
                Directory.Exists(validationParameters.OCSPIncludedDirectory))
            {
                var files = Directory.GetFiles(validationParameters.OCSPIncludedDirectory, "*.*");
                foreach (var file in files)
                {
                    try
                    {
                        byte[] bytes = File.ReadAllBytes(file);
                        providedResponses.Add(bytes);
                    }
                    catch (Exception ex)
                    {
                        // An unreadable file only adds a warning; the remaining files are still
                        // read.
                        signerResult.Warnings.Add("Не удалось прочитать " + file + ": " + ex.Message);
                    }
                }
            }

            if (providedResponses.Count == 0)
            {
                signerResult.Warnings.Add("OCSP-ответы не найдены ни в параметрах, ни в папке.");
                signerResult.IsCompleteRevocationRefsValid = false;
                return;
            }

            bool allOk = true;


            foreach (var ocspRef in signerResult.ListOcsp)
            {
                bool found = false;
                foreach (var rawOcsp in providedResponses)
                {
                    if (ValidateOcspRef(ocspRef, rawOcsp))
                    {
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    allOk = false;
                    // An unmatched reference is recorded both in the OCSP-specific list and in the
                    // general Errors, so it also fails the overall verification.
                    signerResult.ErrorsOcsp.Add(
                        $"ocspRespID от {ocspRef.OcspIdentifier.ProducedAt} не найден среди предоставленных ответов.");
                    signerResult.Errors.Add(
                        $"ocspRespID от {ocspRef.OcspIdentifier.ProducedAt} не найден среди предоставленных ответов.");
                }
            }

            signerResult.IsCompleteRevocationRefsValid = allOk;
        }
        /// <summary>
        /// Matches each CRL reference by hash against CRLs in verParams.Crls, then against *.crl
        /// files anywhere under CRLIncludedDirectory. No references means only a warning, and the
        /// revocation flag is left as it was. Every matching CRL is processed, not just the first,
        /// so each one adds its own source entry and revocation findings.
        /// </summary>
        internal void VerifyCrlsRevocationRefs(SignerVerificationResult signerResult, CadesCValidationParameters verParams)
        {
            if (signerResult.ListCRL == null || signerResult.ListCRL.Count == 0)
            {
                signerResult.Warnings.Add("CRL ссылки отсутствуют.");
                return;
            }

            bool completeCrlRefsValid = false;

            foreach (var crlRef in signerResult.ListCRL)
            {
                try
                {
                    string digestAlg = crlRef.GetAlgorithm();
                    byte[] expectedHash = crlRef.GetDigestValue();

                    bool found = false;
                    if (verParams?.Crls != null && verParams.Crls.Count > 0)
                    {
                        foreach (var crlBytes in verParams.Crls)
                        {
                            if (CheckCrlByRef(crlBytes, digestAlg, expectedHash, signerResult, "from parameters"))
                            {
                                found = true;
                                completeCrlRefsValid = true;

                            }
                        }
                    }

                    // Проверка по CRL из папки
                    if (!found && Directory.Exists(verParams.CRLIncludedDirectory))
                    {
                        string[] files = Directory.GetFiles(verParams.CRLIncludedDirectory, "*.crl", SearchOption.AllDirectories);
                        foreach (string file in files)
                        {
                            byte[] crlBytes = File.ReadAllBytes(file);
                            if (CheckCrlByRef(crlBytes, digestAlg, expectedHash, signerResult, "from directory (" + Path.GetFileName(file) + ")"))
                            {
                                found = true;
                                completeCrlRefsValid = true;
                            }
                        }
                    }

                    if (!found)
                    {
                        signerResult.ErrorsCRL.Add("Не найден CRL, соответствующий CRLRef (несовпадение хэша).");
                        signerResult.Errors.Add("Не найден CRL, соответствующий CRLRef (несовпадение хэша).");
                    }
                }
                catch (Exception ex)
                {
                    signerResult.Errors.Add("Ошибка при проверке CRL: " + ex.Message);
                }
            }

            // Valid when at least one reference matched and the signer has no errors at all,
            // including errors recorded by earlier checks.
            signerResult.IsCompleteRevocationRefsValid = completeCrlRefsValid && !signerResult.Errors.Any();
        }
        /// <summary>
        /// Hashes the whole CRL encoding with the reference's algorithm. A mismatch returns false
        /// with no side effects. On a match it parses the CRL and records its source, warns when
        /// the signing time falls outside ThisUpdate to NextUpdate, and adds an error when the
        /// signer certificate's serial is listed as revoked. Processing failures add an error and
        /// return false.
        /// </summary>
        private bool CheckCrlByRef(byte[] crlBytes, string digestAlgOid, byte[] expectedHash, SignerVerificationResult signerResult, string source)
        {
            try
            {
                // вычисляем хэш CRL
                IDigest md = DigestUtilities.GetDigest(digestAlgOid);
                md.BlockUpdate(crlBytes, 0, crlBytes.Length);
                byte[] actualHash = new byte[md.GetDigestSize()];
                md.DoFinal(actualHash, 0);

                if (!expectedHash.SequenceEqual(actualHash))
                    return false;

                // CRL совпал — парсим
                var parser = new X509CrlParser();
                var crl = parser.ReadCrl(crlBytes);
                if (crl == null)
                    return false;

                signerResult.CrlSources.Add(source);

                // тайминги CRL
                if (signerResult.SigningTime < crl.ThisUpdate ||
                    (crl.NextUpdate != null && signerResult.SigningTime > crl.NextUpdate))
                {
                    signerResult.Warnings.Add(
                        $"Дата подписи {signerResult.SigningTime} вне диапазона действия CRL ({crl.ThisUpdate} - {crl.NextUpdate}).");
                }

                // проверяем отзывал ли CRL сертификат подписанта
                var revoked = crl.GetRevokedCertificate(signerResult.SignerCertificate.SerialNumber);
                if (revoked != null)
                {
                    signerResult.Errors.Add(
                        $"Сертификат с серийным номером {signerResult.SignerCertificate.SerialNumber} отозван {revoked.RevocationDate}.");
                }

                return true; // CRL совпал
            }
            catch (Exception ex)
            {
                signerResult.Errors.Add("Ошибка обработки CRL: " + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// The request carries only the hash and its algorithm OID; it does not ask the TSA to
        /// include its certificate, so whether the token carries it depends on the server, and
        /// GenerateC then needs TSPCertificate.
        /// </summary>
        internal static byte[] CreateTspRequest(byte[] messHash, string hashAlg)
        {
            TimeStampRequestGenerator timeStampRequestGenerator = new TimeStampRequestGenerator();
            var req = timeStampRequestGenerator.Generate(hashAlg, messHash);

            return req.GetEncoded();
        }
        /// <summary>
        /// Returns the first certificate in the token matching the token's SignerID, or null when
        /// none is embedded; a response without a token throws InvalidOperationException.
        /// </summary>
        internal static X509Certificate GetTsaCertificate(TimeStampResponse tsr)
        {
            var tst = tsr.TimeStampToken;
            if (tst == null)
                throw new InvalidOperationException("TimeStampToken отсутствует в ответе.");

            SignerID sid = tst.SignerID;

            var certs = tst.GetCertificates();
            var matches = certs.EnumerateMatches(sid);

            foreach (X509Certificate cert in matches)
            {
                return cert;
            }
            return null;
        }
        /// <summary>
        /// A selector that accepts every certificate, used to enumerate whole certificate stores;
        /// it holds no state, so Clone simply returns a new instance.
        /// </summary>
        internal class AllCertificatesSelector : ISelector<X509Certificate>, ICloneable
        {
            public bool Matches(X509Certificate obj)
            {
                return true;
            }

            object ICloneable.Clone()
            {
                return new AllCertificatesSelector();
            }

            bool ISelector<X509Certificate>.Match(X509Certificate candidate)
            {
                return true;
            }
        }
    }
}
