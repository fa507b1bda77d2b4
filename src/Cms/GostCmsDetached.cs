/*
 * Creates and checks detached GOST CMS signatures: the caller sets public fields and then calls a
 * method that reads and writes them. GenerateCMS signs input with privateKey, picks the digest
 * from the key's algorithm, and puts the encoded SignedData, without the content, in output.
 * VerifyCMS takes the signature package from input and the signed data from content; on success it
 * fills digestOID, signatureOID, signature, hash and the attribute sets. ReplaceUnsignedAttribute
 * rewrites the unsigned attributes of the last signer in input and writes the result to output.
 * Dispose drops the references held in these fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Kz.BelvaTro.Asn1.Gamma;
using Kz.BelvaTro.Cms;
using Kz.BelvaTro.Crypto;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;
using Kz.BelvaTro.Crypto.Digests;
using Kz.BelvaTro.Crypto.Signers;
using Kz.BelvaTro.src.security;
using Kz.BelvaTro.CPWrapper;
using Org.BouncyCastle.Cms;

namespace Kz.BelvaTro.Cms
{
    using Asn1 = Org.BouncyCastle.Asn1;

	public class GostCMSDetached : IDisposable
	{
		public AsymmetricKeyParameter privateKey;
		public X509Certificate signerCertificate;
		public CmsAttributeSet signedAttributes;
		public CmsAttributeSet unsignedAttributes;
		/// <summary>
		/// Rebuilt by GenerateCMSInt to hold only signerCertificate.
		/// </summary>
		internal ArrayList certificateChain;

		/// <summary>
		/// The field roles depend on the call: signing reads the data to sign from input, while
		/// verification reads the signature package from input and the signed data from content.
		/// </summary>
		public byte[] content;
		public byte[] input;
		/// <summary>
		/// Written by GenerateCMSInt and ReplaceUnsignedAttribute with the encoded SignedData.
		/// </summary>
		public byte[] output;
		public string password;
		/// <summary>
		/// Filled only by a successful VerifyCMS, together with signatureOID, signature and hash.
		/// </summary>
		public string digestOID;
		public string signatureOID;
		public byte[] signature;
		public byte[] hash;

		private bool disposed = false;

		/// <summary>
		/// Clears references only when called with disposing true; the disposed flag makes later
		/// calls do nothing.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			// Если объект еще не был освобожден
			if (!disposed)
			{
				// Отпустите управляемые ресурсы.
				if (disposing)
				{
					//dispose_all_objects in memory
					//переводим все объекты в NULL, для оптимизированного удаления в последствии сборщиком мусора
					this.content = null;
					this.input = null;
					this.certificateChain = null;
					this.output = null;
					this.signature = null;
					this.hash = null;

					this.signerCertificate = null;
					this.signedAttributes = null;
					this.unsignedAttributes = null;
					this.privateKey = null;
					this.password = null;
					this.digestOID = null;
					this.signatureOID = null;
				}

				disposed = true; // Note disposing has been done.
			}
		}



		public void Dispose()
		{

			Dispose(true);
			GC.SuppressFinalize(this); // Подавляет финализацию
		}



        /// <summary>
        /// Picks the digest engine and the matching generator digest name from algID, then signs
        /// input as a detached SignedData; any failure is rethrown with a generation prefix and the
        /// original as inner exception.
        /// </summary>
        internal void GenerateCMSInt(uint algID)
        {
            try
            {
                byte[] digest = null;
                string digestName = "";
                switch (algID)
                {
                    case CpTumar.CALG_TGR3411:
                        {
                            Gost3411Digest uDigest = new Gost3411Digest();
                            uDigest.BlockUpdate(this.input, 0, this.input.Length);
                            // GOST R 34.11 output is 32 bytes; the Stribog cases below size the
                            // buffer to the requested 32 or 64 bytes.
                            digest = new byte[32];
                            uDigest.DoFinal(digest, 0);
                            digestName = CmsSignedGenerator.DigestGost3411;
                        }
                        break;
                    case CpTumar.CALG_TSTRIBOG32:
                        {
                            STRIBOGDigest uDigest = new STRIBOGDigest(32);
                            uDigest.BlockUpdate(this.input, 0, this.input.Length);
                            digest = new byte[32];
                            uDigest.DoFinal(digest, 0);
                            digestName = CmsSignedGenerator.DigestStribog32;
                        }
                        break;
                    case CpTumar.CALG_TSTRIBOG64:
                        {
                            STRIBOGDigest uDigest = new STRIBOGDigest(64);
                            uDigest.BlockUpdate(this.input, 0, this.input.Length);
                            digest = new byte[64];
                            uDigest.DoFinal(digest, 0);
                            digestName = CmsSignedGenerator.DigestStribog64;
                        }
                        break;
                    default:
                        // An unknown algID ends up wrapped by the catch below.
                        throw new ArgumentException("Invalid hash ID");
                }

                //--------------
                Asn1Set sendAttributeValues = new DerSet(new DerOctetString(digest));
                Asn1.Cms.Attribute sendAttributeOne = new Asn1.Cms.Attribute(CmsAttributes.MessageDigest, sendAttributeValues);

                CmsSignedDataGenerator gen = new CmsSignedDataGenerator();

                // The attribute sets are converted to ASN.1 tables before the generator receives
                // them.
                gen.AddSigner(this.privateKey, this.signerCertificate, digestName,
                    GostCMS.CmsAttributeAsn1Converter.ToAsn1(this.signedAttributes), GostCMS.CmsAttributeAsn1Converter.ToAsn1(this.unsignedAttributes));

                // Only the signer certificate is embedded; when it is null, no certificate store
                // is added and certificateChain keeps its earlier value.
                if (this.signerCertificate != null)
                {
                    this.certificateChain = new ArrayList();
                    this.certificateChain.Add(this.signerCertificate);
                    gen.AddCertificates(GostCMS.MakeCertStore((X509Certificate[])this.certificateChain.ToArray(typeof(X509Certificate))));
                }

                //--------------

                CmsSignedData signedData = gen.Generate(CmsSignedGenerator.Data, new CmsProcessableByteArray(this.input), false);

                // The false passed to Generate leaves the content out, so output is a detached
                // signature and a verifier must supply input separately.
                this.output = signedData.GetEncoded();
            }
            catch (Exception ex)
            {
                throw new Exception("Ошибка при генерации PKCS7 " + ex.Message, ex);
            }
        }


        /// <summary>
        /// The license check runs outside the try, so its exception reaches the caller unwrapped.
        /// </summary>
        public void GenerateCMS()
        {
            License l = new License();
            if (!l.Check())
            {
                throw new Exception("Проблемы с лицензией. Обратитесь к поставщику");
            }

			try {
				if (privateKey == null)
					throw new ArgumentNullException("privatekey");
				if (input == null)
					throw new ArgumentNullException("No content for sign");


				// The key algorithm decides the digest: 0x2A4A gives 32-byte Stribog,
				// ECGostSign2015_512 gives 64-byte Stribog, and any other value gives GOST R
				// 34.11.
				if (privateKey.Algid == 0x2A4A)
				{
					this.GenerateCMSInt(CpTumar.CALG_TSTRIBOG32);
				}
				else if (privateKey.Algid == CpTumar.ECGostSign2015_512)
				{
					this.GenerateCMSInt(CpTumar.CALG_TSTRIBOG64);
				}
				else
				{
					this.GenerateCMSInt(CpTumar.CALG_TGR3411);
				}



			}
			catch (ArgumentNullException exc)
			{
                // Only null-argument errors are rewrapped here; exceptions from GenerateCMSInt
                // already carry its prefix and pass through.
                throw new Exception(exc.Message ?? "", exc);
            }

		}

		/// <summary>
		/// Returns true for the first signer that verifies and false when none does, leaving the
		/// result fields unchanged in that case.
		/// </summary>
		public bool VerifyCMS()
        {
            bool ret = false;
            try
            {
                License l = new License();
                if (!l.Check())
                {
                    throw new Exception("Проблемы с лицензией. Обратитесь к поставщику");
                }

                if (this.content == null)
				{
					throw new ArgumentNullException("content");
				}

				if (this.input == null)
				{
					throw new ArgumentNullException("input");
				}

				//parse cms to sd, bound to the detached content
				CmsSignedData sd = new CmsSignedData(new CmsProcessableByteArray(this.content), this.input);

				//get certificates from cms package
				IStore<X509Certificate> x509Certs = sd.GetCertificates();

				//read signerinfo
				//get first certificate in signerinfo
				//then verify this package
				foreach (SignerInformation s in sd.GetSignerInfos())
				{
					// Looks up the embedded certificate matching the signer ID; a set
					// signerCertificate overrides it for every signer.
					IEnumerator<X509Certificate> certEnumerator = x509Certs.EnumerateMatches(s.SignerID).GetEnumerator();
					certEnumerator.MoveNext();
					X509Certificate cert;
					if (this.signerCertificate == null)
					{
						cert = certEnumerator.Current;
					}
					else
					{
						cert = this.signerCertificate;
					}
					// Stops at the first verified signer, so when several signers are valid only
					// the first one's data is kept.
					if (s.Verify(cert))
					{
                        this.digestOID = s.DigestAlgOid;
						this.signatureOID = s.EncryptionAlgOid;
						this.signature = s.GetSignature();
						this.hash = s.GetContentDigest();

						// Attribute sets are replaced only when present, so a signer without them
						// leaves earlier values in place.
						if (s.SignedAttributes != null)
						{
							this.signedAttributes = GostCMS.CmsAttributeAsn1Converter.FromAsn1(s.SignedAttributes);
                        }
						if (s.UnsignedAttributes != null)
						{
							this.unsignedAttributes = GostCMS.CmsAttributeAsn1Converter.FromAsn1(s.UnsignedAttributes);
						}
						ret = true;
						break;
					}
				}
			}
			catch (ArgumentNullException exc)
			{
                throw new Exception(exc.Message ?? "", exc);
            }
			catch (Exception exc)
			{
				// A license failure also lands here and gets the verification prefix.
				throw new Exception("Ошибка при проверке подписи" + exc.Message, exc);
			}
			return ret;
		}


        /// <summary>
        /// Parses input twice: once as SignedData to rebuild it and once through the parser to list
        /// its signers. The last signer enumerated gets new_unsignedAttributes.
        /// </summary>
        public void ReplaceUnsignedAttribute(CmsAttributeSet new_unsignedAttributes)
        {
            CmsSignedData signedData = new CmsSignedData(this.input);
            CmsSignedDataParser sd = new CmsSignedDataParser(this.input);
            SignerInformationStore signerStore = sd.GetSignerInfos();
            SignerInformation signerInfo = null;
            SignerInformationStore newSignerStore = null;

            //get signerinformation which should be replaced
            foreach (SignerInformation signer in signerStore.GetSigners())
            {
                // After the loop, signerInfo holds the last signer; with an empty store it stays
                // null.
                signerInfo = signer;
            }
            signerInfo = SignerInformation.ReplaceUnsignedAttributes(signerInfo, GostCMS.CmsAttributeAsn1Converter.ToAsn1(new_unsignedAttributes));
            // The other signers stay as they are, the last one replaced.
            newSignerStore = new SignerInformationStore(signerStore.GetSigners().SkipLast(1).Append(signerInfo).ToList());
            // For signers A, B and C, the new store is A, B and C with replaced attributes; the
            // signed content and certificates come from the original message.
            signedData = CmsSignedData.ReplaceSigners(signedData, newSignerStore);
            this.output = signedData.GetEncoded();
        }

	}
}
