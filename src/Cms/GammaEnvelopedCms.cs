/*
 * Builds and opens GOST enveloped CMS messages through the CpTumar provider wrapper and
 * BouncyCastle ASN.1 types. The constructor flag fixes one direction per instance: Encrypt needs
 * it true and Decrypt needs it false. To encrypt, the caller sets profile, sender_cert and
 * responder_cert and may add TSP, OCSP or signing-time attributes. Encrypt then generates a
 * session key, wraps it for the responder, encrypts the data and assembles EnvelopedData, with
 * those attributes as its unprotected set. Decrypt finds a recipient whose key identifier matches
 * an exchange key in profile, decrypts through it and keeps any unprotected attributes in
 * attributesTable and AttributeSet.
 */
using System;
using System.Collections;
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.X509;
using Kz.BelvaTro.Asn1.Gamma;
using Org.BouncyCastle.X509;
using Kz.BelvaTro.Crypto;
using Kz.BelvaTro.Crypto.Digests;
using Kz.BelvaTro.src.security;
using Kz.BelvaTro.CPWrapper;
using AttributeTable = Org.BouncyCastle.Asn1.Cms.AttributeTable;

namespace Kz.BelvaTro.Cms
{
    using Asn1 = Org.BouncyCastle.Asn1;
    using Utilities = Org.BouncyCastle.Utilities;

    public class GammaEnvelopedCMS
    {
        public TumarProfile profile;
        public X509Certificate sender_cert;
        public X509Certificate responder_cert;
        /// <summary>
        /// Set by Decrypt from the message's unprotected attributes; left unchanged when the
        /// message has none.
        /// </summary>
        internal AttributeTable attributesTable;
        /// <summary>
        /// Converted from attributesTable at the same moment, so the two always describe the same
        /// decrypted message.
        /// </summary>
        public CmsAttributeSet AttributeSet;
        /// <summary>
        /// Collects attributes from AddTSP, AddOCSP and AddSigningTime in the order they are added;
        /// Encrypt writes them as the unprotected attribute set, so they must be added before
        /// Encrypt is called.
        /// </summary>
        internal Asn1EncodableVector attributesVector;
        /// <summary>
        /// Direction chosen at construction; Encrypt throws unless it is true and Decrypt throws
        /// unless it is false.
        /// </summary>
        private readonly bool enc; // <==== Gamma-specific

        /// <summary>
        /// Throws before any field is set when the license check fails, so no instance exists
        /// without a passed check.
        /// </summary>
        public GammaEnvelopedCMS(bool toEncrypt)
        {
            License l = new License();
            if(!l.Check())
            {
                throw new Exception("Проблемы с лицензией. Обратитесь к поставщику");
            }
            this.enc = toEncrypt;
            this.attributesVector = new Asn1EncodableVector();
        }

        ~GammaEnvelopedCMS()
        {
        
        }

        /// <summary>
        /// Returns the DER encoding of the EnvelopedData; the provider handles are created inside
        /// and released in the finally block on every path, failures included.
        /// </summary>
        public byte[] Encrypt(byte[] data)
        {
            if (this.profile == null)
            {
                throw new ArgumentNullException("profile");
            }

            if (this.sender_cert == null)
            {
                throw new ArgumentNullException("sender_cert");
            }

            if (this.responder_cert == null)
            {
                throw new ArgumentNullException("responder_cert");
            }

			// Checked after the three null checks, so a missing field is reported first even on an
			// instance made for decryption.
			if (this.enc == false)
			{
				throw new ArgumentException("GammaEnvelopedCMS не был инициализирован для шифрования.");
			}

            // Handles start as zero so the finally block can run even when acquisition fails
            // partway.
            IntPtr hProv = IntPtr.Zero;
            IntPtr hKey = IntPtr.Zero;
            IntPtr hKEK = IntPtr.Zero;
            uint pdwBlobLen = 0;
            byte[] pbBlob = null;
            byte[] asn1_data = null;

            try
            {
                // Получаем доступ к провайдеру.
                if (false == CpTumar.CPAcquireContext(out hProv, null, CpTumar.CRYPT_VERIFYCONTEXT, IntPtr.Zero))
                    throw new System.ComponentModel.Win32Exception("CPAcquireContext error - " + CpTumar.GetLastErrorCSP(hProv));

                // Генерируем сессионный ключ.
                if (false == CpTumar.CPGenKey(hProv, 0x681F, 1, out hKey))
                    throw new System.ComponentModel.Win32Exception("CPGenKey error - " + CpTumar.GetLastErrorCSP(hProv));

                // Получаем хэндл ключа обмена на открытом ключе
                if (false == CpTumar.CPImportKey(hProv,
                                                 this.responder_cert.GetPublicKey().PublicKey,
                                                 (uint)this.responder_cert.GetPublicKey().PublicKey.Length,
                                                 IntPtr.Zero,
                                                 0,
                                                 out hKEK))
                {
                    throw new System.ComponentModel.Win32Exception("CPImportKey error - " + CpTumar.GetLastErrorCSP(hProv));
                }

                // Экспортируем сессионный ключ на ключе обмена
                if (false == CpTumar.CPExportKey(hProv, hKey, hKEK, 1, 0, pbBlob, ref pdwBlobLen))
                {
                    throw new System.ComponentModel.Win32Exception("CPExportKey error - " + CpTumar.GetLastErrorCSP(hProv));
                }

                // The first export call passed a null buffer only to learn the blob size in
                // pdwBlobLen; this second call fills a buffer of exactly that size with the
                // session key wrapped under the responder's public key.
                pbBlob = new byte[pdwBlobLen];
                if (false == CpTumar.CPExportKey(hProv, hKey, hKEK, 1, 0, pbBlob, ref pdwBlobLen))
                {
                    throw new System.ComponentModel.Win32Exception("CPExportKey error - " + CpTumar.GetLastErrorCSP(hProv));
                }

                // pdwBlobLen is reused here as the data length, so it no longer holds the
                // wrapped-key size; pbBlob.Length still does. The same data array is later placed
                // in the message as the encrypted content.
                pdwBlobLen = (uint)data.Length;
                if (false == CpTumar.CPEncrypt(hProv, hKey, IntPtr.Zero, true, 0, data, ref pdwBlobLen, ref pdwBlobLen))
                {
                    throw new System.ComponentModel.Win32Exception("CPEncrypt error - " + CpTumar.GetLastErrorCSP(hProv));
                }

                // Holds one entry, for responder_cert; the loop below appends every entry, in
                // order, after the version, originator and algorithm elements.
                ArrayList recipientInfos = new ArrayList();

                // Add new special class of RecipientInfo
                CpTumar.RecipientInfGamma recipInf = new CpTumar.RecipientInfGamma(this.responder_cert, pbBlob);
                recipientInfos.Add(recipInf);

                // Form X509Principal
                Asn1EncodableVector v = new Asn1EncodableVector();
                // Issuer and serial of the sender certificate form the identifier tagged [0] in
                // the recipient sequence.
                v.Add(this.sender_cert.IssuerDN);
                byte[] serNum = sender_cert.SerialNumber.ToByteArray();
                // The serial bytes are reversed before DerInteger takes them, so serial bytes 01
                // 02 03 are encoded as 03 02 01.
                Array.Reverse(serNum);
                v.Add(new DerInteger(serNum));

                // Основной вектор для конструирования тега [0] CMSVersion
                Asn1EncodableVector version_vector = new Asn1EncodableVector
                {
                    new DerInteger(3), // профиль №3
                    new DerTaggedObject(0, new DerSequence(v)), // Идентификатор отправителя
                    new AlgorithmIdentifier(GammaObjectIdentifiers.GostR28147Cbc) // Cимметричный алгоритм подписчика
                };

                IEnumerator it = recipientInfos.GetEnumerator();
                while (it.MoveNext())
                {
                    CpTumar.RecipientInfGamma rec = (CpTumar.RecipientInfGamma)it.Current;
                    version_vector.Add(rec.ToAsn1Object());
                }

                // The whole sender certificate is reparsed and carried in OriginatorInfo as a
                // one-element certificate set.
                Asn1InputStream asn1_stream = new Asn1InputStream(this.sender_cert.GetEncoded());
                OriginatorInfo oi = new OriginatorInfo(new DerSet(asn1_stream.ReadObject()), null);

                // PKCS#7 id-data content type, marking the encrypted content as plain data.
                DerObjectIdentifier GammaPkcs7Data = new DerObjectIdentifier("1.2.840.113549.1.7.1");
                EncryptedContentInfo ecinfo = new EncryptedContentInfo(GammaPkcs7Data,
                                                                       new AlgorithmIdentifier(GammaObjectIdentifiers.GostR28147Cbc),
                                                                       new BerOctetString(data));

                // The recipient set holds a single sequence built from the version vector; the
                // unprotected attributes come from attributesVector, which is empty unless an Add
                // method was called.
                EnvelopedData Edata = new EnvelopedData(oi,
                                                        new DerSet(new DerSequence(version_vector)),
                                                        ecinfo,
                                                        new DerSet(this.attributesVector));

                asn1_data = Edata.GetEncoded();
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                throw ex;
            }
            finally
            {
                // Runs on success and failure alike; handles still zero from an early failure are
                // passed as they are.
                CpTumar.CPDestroyKey(hProv, hKey);
                CpTumar.CPDestroyKey(hProv, hKEK);
                CpTumar.CPReleaseContext(hProv, 0);
            }

            return asn1_data;
        }


        /// <summary>
        /// Returns the decrypted content for the first recipient matched to a key exchange key in
        /// profile, or null when no recipient matches.
        /// </summary>
        public byte[] Decrypt(byte[] encrypted_data)
        {
            byte[] ret_data = null;
            try
            {
                // This check sits inside the try, so its ArgumentException reaches the caller as a
                // plain Exception with the same message.
                if (this.enc == true)
                {
                    throw new ArgumentException("GammaEnvelopedCMS не был инициализирован для расшифрования.");
                }

                CmsEnvelopedData ed = new CmsEnvelopedData(encrypted_data);
                var content = ed.GetEncodedMessage();
                // Recipients are tried in message order, and the first match returns at once.
                ArrayList recipients = new ArrayList(ed.GetRecipientInfos().GetRecipients());

                foreach (RecipientInformation recipient in recipients)
                {

                    // The first two bytes of the recipient key identifier are dropped and the rest
                    // is compared with profile key serial numbers; a 10-byte identifier yields an
                    // 8-byte serial.
                    byte[] pk_serialNum = new byte[recipient.rid.m_keyIdentifier.Length - 2];
                    Array.Copy(recipient.rid.m_keyIdentifier, 2, pk_serialNum, 0, recipient.rid.m_keyIdentifier.Length - 2);

                    // Only keys whose keySpec is AT_KEYEXCHANGE and whose SerialNumber equals the
                    // stripped bytes are used.
                    for (int i=0; i<profile.key_count; i++)
                    {
                        if (profile.keys[i].keySpec == CpTumar.AT_KEYEXCHANGE && Utilities.Arrays.AreEqual(profile.keys[i].SerialNumber, pk_serialNum))
                        {
                            string profile_url = "";
                            // The profile name, password and matched serial are turned into the
                            // provider URL that GetContent uses to reach the private key.
                            CpTumar.ConvertProfileToUrlSn(profile.profile_name, profile.profile_pass, pk_serialNum, ref profile_url);
                            ret_data = recipient.GetContent(profile_url, content);

                            // Attributes are read only after a successful match, so after a failed
                            // search the earlier values of attributesTable and AttributeSet
                            // remain.
                            if (ed.GetUnprotectedAttributes() != null)
                            {
                                this.attributesTable = ed.GetUnprotectedAttributes();
                                this.AttributeSet = GostCMS.CmsAttributeAsn1Converter.FromAsn1(attributesTable);
                            }

                            return ret_data;
                        }
                    }

                }
            }
            catch (System.Exception ex)
            {
                // Every failure, whatever its type, is rethrown as a plain Exception keeping only
                // the message.
                throw new Exception(ex.Message);
            }
            return ret_data;
        }

        /// <summary>
        /// Parses tsp_blob as one ASN.1 object and appends it under the PKCS#9 timestamp attribute
        /// OID; always returns 0, and failures surface as exceptions.
        /// </summary>
        public int AddTSP(byte[] tsp_blob)
        {
            int res = 0;
            try
            {
                // Recreates the vector if it was set to null, so additions still work.
                if (this.attributesVector == null)
                {
                    this.attributesVector = new Asn1EncodableVector();
                }
                DerSet tspSet = new DerSet(Asn1Object.FromByteArray(tsp_blob));
                this.attributesVector.Add(new Asn1.Cms.Attribute(new DerObjectIdentifier(CpTumar.OID_PKCS9_TIMESTAMPATTR), tspSet));
            }
            catch(System.Exception ex)
            {
                throw ex;
            }

            return res;
        }

        /// <summary>
        /// Works like AddTSP, but stores the parsed blob under the id-pkix-ocsp-basic OID.
        /// </summary>
        public int AddOCSP(byte[] ocsp_blob)
        {
            int res = 0;
            try
            {
                if (this.attributesVector == null)
                {
                    this.attributesVector = new Asn1EncodableVector();
                }
                DerSet ocspSet = new DerSet(Asn1Object.FromByteArray(ocsp_blob));
                this.attributesVector.Add(new Asn1.Cms.Attribute(new DerObjectIdentifier("1.3.6.1.5.5.7.48.1.1"), ocspSet));
            }
            catch(System.Exception ex)
            {
                throw ex;
            }

            return res;
        }

        public int AddSigningTime()
        {
            int res = 0;
            try
            {
                if (this.attributesVector == null)
                {
                    this.attributesVector = new Asn1EncodableVector();
                }
                // Each call appends another signing-time attribute, taken from DateTime.Now, so
                // repeated calls produce several.
                this.attributesVector.Add(new Asn1.Cms.Attribute(CmsAttributes.SigningTime, new DerSet(new DerUtcTime(DateTime.Now))));
            }
            catch(System.Exception ex)
            {
                throw ex;
            }

            return res;
        }
    }
}
