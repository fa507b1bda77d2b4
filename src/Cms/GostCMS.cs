/*
 * Builds and reads GOST-signed CMS SignedData messages through BouncyCastle, passing inputs and
 * results mostly through public fields. GenerateCMS signs input with privateKey and certificate
 * and writes the message to output. VerifyCMS parses input and, for the first signer that
 * verifies, fills the certificate, algorithm, signature, digest and attribute fields.
 * ReplaceUnsignedAttribute rebuilds input with new unsigned attributes into output. The nested
 * converter maps CmsAttributeSet to and from BouncyCastle attribute tables, so attributes read
 * during verification can be reused for signing.
 */
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1;
using Kz.BelvaTro.Crypto;
using Kz.BelvaTro.CPWrapper;
using Org.BouncyCastle.Utilities.IO;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;
using System;
using Kz.BelvaTro.src.security;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using Org.BouncyCastle.Cms;
using AttributeTable = Org.BouncyCastle.Asn1.Cms.AttributeTable;

namespace Kz.BelvaTro.Cms
{
    public class GostCMS
    {
        public AsymmetricKeyParameter privateKey; // Ключ
        /// <summary>
        /// Signer certificate for GenerateCMS, and also the only certificate placed in the
        /// generated message.
        /// </summary>
        public X509Certificate certificate; // Сертификат
        /// <summary>
        /// Set by VerifyCMS to the certificate whose signature check succeeded; left unchanged when
        /// none succeeds.
        /// </summary>
        public X509Certificate SignerCertificate;
        // Атрибуты сообщения
        public CmsAttributeSet signedAttributes;
        public CmsAttributeSet unsignedAttributes;

        // Входные данные:
        public byte[] input; // Входные данные ( в случае необходимости проверка подписи)
        public byte[] output; // Закодированные см data.
        /// <summary>
        /// DigestOID and SignatureOID are filled by VerifyCMS; GenerateCMS takes its digest from
        /// the key's algorithm instead.
        /// </summary>
        public string DigestOID; // Алгоритм хеширование
        public string SignatureOID; // Алгоритм подписи

        public byte[]   Signature;
        public byte[]   Hash;
        public byte[]   Content;
        public ArrayList        CertificateChain;
        public X509Certificate[] certs;
        public string contentType;

        /// <summary>
        /// Генерация cms на подпись, получение сообщения для отправки и (или) хранения.
        /// </summary>
        public byte[] GenerateCMS()
        {
            // The license check runs before input validation, so with a failing license the
            // argument exceptions are never reached.
            License lic = new License();
            bool res = lic.Check();
            if (!(res))
            {
                throw new Exception("Проблемы с лицензией. Обратитесь к поставщику");
            }

            // Для контроля входных данных
            if (privateKey == null) throw new ArgumentNullException("privateKey");
            if (input == null) throw new ArgumentNullException("input");

            // Создание генератора, который создаст подпись
            CmsSignedDataGenerator gen = new CmsSignedDataGenerator();
            string hash;
            // Any algorithm id other than the two listed falls back to GOST 34.11-94 hashing.
            switch (this.privateKey.Algid)
            {
                case 10826:
                    // Если 32байтовый алгоритм заполняем соответствующие параметры.
                    hash = CmsSignedGenerator.DigestStribog32;
                    break;
                case CpTumar.ECGostSign2015_512:
                    // Если 64байтовый алгоритм заполняем соответствующие параметры.
                    hash = CmsSignedGenerator.DigestStribog64;
                    break;
                default:
                    // В остальных случаем ГОСТ 3411-94.
                    hash = CmsSignedGenerator.DigestGost3411;
                    break;
            }

            // Null or empty attribute sets reach AddSigner as null tables, because ToAsn1 returns
            // null for them.
            gen.AddSigner(
                privateKey, // Ключ подписи
                certificate, // Сертификат
                hash, // Хеширование
                CmsAttributeAsn1Converter.ToAsn1(signedAttributes),  // Подписываемые атрибуты
                CmsAttributeAsn1Converter.ToAsn1(unsignedAttributes));   // Неподписываемые атрибуты

            // Добавление сертификатов
            IStore<X509Certificate> store =
                MakeCertStore(new X509Certificate[] { certificate });
            gen.AddCertificates(store);

            CmsProcessableByteArray data = new CmsProcessableByteArray(input);
            // Passing true encapsulates input in the message, which is what lets VerifyCMS read it
            // back into Content.
            CmsSignedData signed = gen.Generate(data, true);
            contentType = signed.SignedContentType.Id;
            output = signed.GetEncoded();
            return output;
        }

        /// <summary>
        /// Конструктор класса GostCMS.
        /// </summary>
        public GostCMS() { }

        /// <summary>
        /// Проверка подписи в сообщении
        /// </summary>
        public bool VerifyCMS()
        {
            bool verified=false;

            //Валидация входных данных
            if (input == null) throw new ArgumentNullException("input");

            // Создаем парсер сообщения для того, чтобы получить атрибуты подписи
            CmsSignedDataParser sp = new CmsSignedDataParser(input);

            // Зашифрованная часть
            CmsTypedStream signedContent = sp.GetSignedContent();
            if (signedContent != null)
            {
                Content = StreamToByteArray(signedContent.ContentStream);
                signedContent.Drain();
            }
            
            // Секция с сертификатами
            IStore<X509Certificate> certificates = sp.GetCertificates();
            // Секция с информацией о подписи
            SignerInformationStore signerInfos = sp.GetSignerInfos();

            // Any exception in this block, the license failure included, is rethrown as a plain
            // Exception with a prefixed message, so callers lose the original exception type.
            try
            {
                License lic = new License();
                bool res = lic.Check();
                if (!(res))
                {
                    throw new Exception("Проблемы с лицензией. Обратитесь к поставщику");
                }

                if (input == null)
                {
                    throw new System.ArgumentNullException();
                }
                
                CmsSignedData check = new CmsSignedData(input);
                certs = check.input_certs;
            }
            catch(Exception e)
            {
                throw new Exception("Неверные данные " + e.Message);
            }

            // For each signer only the first certificate matching SignerID is tried; signers with
            // no match are skipped without changing verified.
            foreach(SignerInformation signer in signerInfos.GetSigners())
            {                
                IEnumerator<X509Certificate> candidates = certificates.EnumerateMatches(signer.SignerID).GetEnumerator();
                if (candidates.MoveNext())
                {
                    X509Certificate cert = candidates.Current;
                    // The first successful verification copies the signer's details into the
                    // public fields and stops the loop, so later signers are never examined and
                    // the result is true if any signer passed.
                    if (signer.Verify(cert))
                    {
                        SignerCertificate = cert;
                        DigestOID = signer.DigestAlgOid;
                        SignatureOID = signer.EncryptionAlgOid;
                        Signature = signer.GetSignature();
                        Hash = signer.GetContentDigest();

                        // The attribute fields are overwritten only when the signer carries that
                        // table, so a value left by an earlier call can remain.
                        if (signer.SignedAttributes != null)
                        {
                            signedAttributes = CmsAttributeAsn1Converter.FromAsn1(signer.SignedAttributes);
                        }
                        if (signer.UnsignedAttributes != null)
                        {
                            unsignedAttributes = CmsAttributeAsn1Converter.FromAsn1(signer.UnsignedAttributes);
                        }

                        verified=true;
                        break;
                    }
                    else
                    {
                        verified=false;
                    }
                }
            }

            return verified;
        }

        /// <summary>
        /// Замена Атрибутов
        /// </summary>
        ///
        public void ReplaceUnsignedAttribute(CmsAttributeSet new_unsignedAttributes)
        {
            //Parse a CMS SignedData message
            CmsSignedDataParser sp = new CmsSignedDataParser(input);
            // input is parsed twice: the streaming parser supplies content and signer infos, while
            // this CmsSignedData is the object that gets rebuilt.
            CmsSignedData signedData = new CmsSignedData(input);
            CmsTypedStream signedContent = sp.GetSignedContent();

            if (signedContent != null)
            {
                Content = StreamToByteArray(signedContent.ContentStream);
                signedContent.Drain();
            }

            SignerInformationStore signerInfos = sp.GetSignerInfos();
            SignerInformation signerInfo = null;
            SignerInformationStore signerStoreReplacement;
            
            //Need to retrieve signer informations
            foreach (SignerInformation signer in signerInfos.GetSigners())
            {
                // After the loop signerInfo is the last signer returned, so in a multi-signer
                // message only that one receives the new attributes.
                signerInfo = signer;
            }

            SignerInformation sigPart = SignerInformation.ReplaceUnsignedAttributes(
                signerInfo,
                CmsAttributeAsn1Converter.ToAsn1(new_unsignedAttributes)
            );

            // The other signers stay as they are.
            signerStoreReplacement = new SignerInformationStore(signerInfos.GetSigners().Select(s => s == signerInfo ? sigPart : s).ToList());
            
            //Replace the signers within the CMS SignedData object with our updated store
            signedData = CmsSignedData.ReplaceSigners(signedData, signerStoreReplacement);

            // Only output receives the rebuilt message; input keeps the old one, so a later
            // VerifyCMS still reads the old message unless input is reassigned.
            output = signedData.GetEncoded();
        }

        //
        // since we receive the certificates in a byte array, we need to 
        // convert them back into a store so we can be easily searched.
        //
        internal static IStore<X509Certificate> MakeCertStore(
            params X509Certificate[] certs)
        {
            // Copies the params array into a list and wraps it as a BouncyCastle store, the form
            // AddCertificates accepts.
            List<X509Certificate> certList = new List<X509Certificate>();
            foreach (var cert in certs) certList.Add(cert);
            return CollectionUtilities.CreateStore(certList);
        }

        internal static byte[] StreamToByteArray(
            Stream inStream)
        {
            return Streams.ReadAll(inStream);
        }

        /// <summary>
        /// Each CmsAttribute maps to one ASN.1 Attribute whose value set holds a single element
        /// parsed from Value, so FromByteArray throws unless Value is exactly one DER object.
        /// </summary>
        internal static class CmsAttributeAsn1Converter
        {
            internal static AttributeTable ToAsn1(CmsAttributeSet set)
            {
                if (set == null || set.Attributes.Count == 0)
                    return null;

                Asn1EncodableVector vec = new Asn1EncodableVector();

                foreach (var attr in set.Attributes)
                {
                    vec.Add(
                        new Org.BouncyCastle.Asn1.Cms.Attribute(
                            new DerObjectIdentifier(attr.Oid),
                            new DerSet(Asn1Object.FromByteArray(attr.Value))
                        )
                    );
                }

                return new AttributeTable(vec);
            }
            /// <summary>
            /// Reverses ToAsn1 one value at a time: an attribute with two values becomes two
            /// CmsAttribute entries with the same OID, which ToAsn1 would write back as two
            /// single-valued attributes. SigningTime is decoded to DateTime and re-encoded by Add,
            /// other values keep their DER bytes, and contentType values are dropped because Add
            /// discards that OID.
            /// </summary>
            internal static CmsAttributeSet FromAsn1(AttributeTable table)
            {
                if (table == null)
                    return null;

                var set = new CmsAttributeSet();
                // enumerate each Attribute, preserving insertion order
                foreach (Asn1Encodable enc in table.ToAsn1EncodableVector())
                {
                    Org.BouncyCastle.Asn1.Cms.Attribute attrAsn1 = Org.BouncyCastle.Asn1.Cms.Attribute.GetInstance(enc);
                    foreach (Asn1Encodable val in attrAsn1.AttrValues)
                    {
                        string oid = attrAsn1.AttrType.Id;
                        if (oid == CmsAttributes.SigningTime.Id)
                        {
                            var timeAsn1 = Time.GetInstance(val);
                            set.Add(oid, timeAsn1.ToDateTime());
                        }
                        else
                        {
                            byte[] raw = val.ToAsn1Object().GetDerEncoded();
                            set.Add(oid, raw);
                        }
                    }
                }
                return set;

            }
        }
    }
}
