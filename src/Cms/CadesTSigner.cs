/*
 * Produces a CMS SignedData that embeds the content and carries an RSA SHA-256 signature, then
 * extends each signer with CAdES unsigned attributes. These are a supplied signature timestamp
 * token and revocation values built from the given CRLs and OCSP responses. SignData drives the
 * steps, and each step rebuilds the signer store and the SignedData through the Replace methods.
 * The timestamp step must run before the revocation step, because the revocation step relies on
 * every signer already having an unsigned attribute table.
 */
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Esf;
using Org.BouncyCastle.Asn1.Ocsp;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Kz.BelvaTro.Crypto;
using Kz.BelvaTro.Crypto.Operators;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Cms;
using AttributeTable = Org.BouncyCastle.Asn1.Cms.AttributeTable;

namespace Kz.BelvaTro.Cms
{
    using Asn1 = Org.BouncyCastle.Asn1;

	public class CadesTSigner
	{
		private readonly X509Certificate _signingCert;
		private readonly AsymmetricKeyParameter _privateKey;
		private readonly IStore<X509Certificate> _certificateStore;
		private readonly IStore<X509Crl> _crlStore;
		private readonly BasicOcspResp[] _ocspResponses;
		private readonly byte[] _tspResponce;

		/// <summary>
		/// CreateRevocationValues treats a null CRL store or a null OCSP array as empty.
		/// </summary>
		public CadesTSigner(
		     X509Certificate signingCert,
		     AsymmetricKeyParameter privateKey, 
		     IStore<X509Certificate> certificateStore, 
		     IStore<X509Crl> crlStore, 
		     BasicOcspResp[] ocspResponses, 
		     byte[] tspResponce)
		{
			_signingCert = signingCert;
			_privateKey = privateKey;
			_certificateStore = certificateStore;
			_crlStore = crlStore;
			_ocspResponses = ocspResponses;
			_tspResponce = tspResponce;

		}

		public byte[] SignData(byte[] data)
		{
			CmsSignedDataGenerator generator = new CmsSignedDataGenerator();

			SignerInfoGeneratorBuilder infoGeneratorBuilder = new SignerInfoGeneratorBuilder();
			infoGeneratorBuilder.WithSignedAttributeGenerator(new DefaultSignedAttributeTableGenerator());
			// Signed attributes come from the default generator, and the signature factory expects
			// an RSA private key.
			SignerInfoGenerator signerInfoGenerator = infoGeneratorBuilder.Build(new Asn1SignatureFactory("SHA256WithRSA", _privateKey), _signingCert);

			generator.AddSignerInfoGenerator(signerInfoGenerator);
			generator.AddCertificates(_certificateStore);
			generator.AddCrls(_crlStore);

			var content = new CmsProcessableByteArray(data);
			// The second argument embeds the data in the result, so the output carries its own
			// content.
			CmsSignedData cms = generator.Generate(content, true);


			cms = AddTimestamp(cms); 

			cms = AddRevocationValues(cms); 

			return cms.GetEncoded();
		}

		private CmsSignedData AddTimestamp(CmsSignedData signedData)
		{
			var signers = signedData.GetSignerInfos().GetSigners().Cast<SignerInformation>().ToList();
			var newSignerList = new List<SignerInformation>();

			foreach (var signer in signers)
			{
				// A signer without unsigned attributes gets an empty table, so Add always has a
				// table to extend and every signer leaves this loop with one.
				var unsignedAttributes = signer.UnsignedAttributes == null ? new AttributeTable(new Asn1EncodableVector()) : signer.UnsignedAttributes;

				// Every signer receives the same timestamp token, its ContentInfo as the value.
				AttributeTable tspAttributeTable = unsignedAttributes.Add(
					PkcsObjectIdentifiers.IdAASignatureTimeStampToken,
					Asn1Object.FromByteArray(_tspResponce)
				);

				var signerNew = SignerInformation.ReplaceUnsignedAttributes(signer, tspAttributeTable);
				newSignerList.Add(signerNew);
			}

			var newSignerStore = new SignerInformationStore(newSignerList);
			var updatedSignedData = CmsSignedData.ReplaceSigners(signedData, newSignerStore);
			return updatedSignedData;
		}


		/// <summary>
		/// Wraps the RevocationValues in a single attribute and appends it to every signer's
		/// unsigned attributes. Reading signer.UnsignedAttributes directly depends on AddTimestamp
		/// having run first, since that step gave each signer a table.
		/// </summary>
		private CmsSignedData AddRevocationValues(CmsSignedData signedData)
		{
			var revocationValues = CreateRevocationValues();

			var signedProps = new Dictionary<DerObjectIdentifier, Object>
			{
				{ PkcsObjectIdentifiers.IdAAEtsRevocationValues, new Asn1.Cms.Attribute(PkcsObjectIdentifiers.IdAAEtsRevocationValues, new DerSet(revocationValues)) }
			};

			// This one-entry table exists only to be indexed by the revocation values OID on the
			// following lines.
			AttributeTable unsignedAttrs = new AttributeTable(signedProps);

			var signers = signedData.GetSignerInfos().GetSigners().Cast<SignerInformation>().ToList();
			var newSigners = signers.Select(signer => SignerInformation.ReplaceUnsignedAttributes(signer, signer.UnsignedAttributes.Add(unsignedAttrs[PkcsObjectIdentifiers.IdAAEtsRevocationValues]))).ToList();

			var newSignedInfoStore = new SignerInformationStore(newSigners);
			var newSignedData = CmsSignedData.ReplaceSigners(signedData, newSignedInfoStore);

			return newSignedData;
		}

		public RevocationValues CreateRevocationValues()
		{
			CertificateList[] crlArray;
			// EnumerateMatches with a null selector returns every CRL in the store, and each CRL
			// is reduced to its ASN.1 CertificateList.
			if (_crlStore == null)
				crlArray = Array.Empty<CertificateList>();
			else
				crlArray = _crlStore.EnumerateMatches(null).Select(crl => crl.CertificateList).ToArray();

			// Each OCSP response is encoded and parsed back into its ASN.1 form so it fits the
			// RevocationValues structure.
			var ocspArray = _ocspResponses != null
				? _ocspResponses.Select(resp => BasicOcspResponse.GetInstance(resp.GetEncoded())).ToArray()
				: Array.Empty<BasicOcspResponse>();

			// RevocationValues: CRL[], OCSP[] и OtherRevVals (пустой)
			return new RevocationValues(
				crlArray,
				ocspArray,
				(OtherRevVals)null
			);
		}
	}
}
