using Kz.BelvaTro.CPWrapper;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Cms;

namespace Kz.BelvaTro.Cms
{
    /// <summary>
    /// Reads an envelope written by GammaEnvelopedCMS.Encrypt: an EnvelopedData whose recipient
    /// infos are the provider's RecipientInfGamma entries.
    /// </summary>
    internal class CmsEnvelopedData
    {
        private readonly Org.BouncyCastle.Asn1.Cms.EnvelopedData envelopedData;

        public CmsEnvelopedData(byte[] envelopedData)
        {
            try
            {
                this.envelopedData = Org.BouncyCastle.Asn1.Cms.EnvelopedData.GetInstance(Asn1Object.FromByteArray(envelopedData));
            }
            catch (Exception e)
            {
                throw new CmsException("Malformed envelope: " + e.Message, e);
            }
        }

        /// <summary>
        /// The encrypted content.
        /// </summary>
        public byte[] GetEncodedMessage()
        {
            return envelopedData.EncryptedContentInfo.EncryptedContent.GetOctets();
        }

        public RecipientInformationStore GetRecipientInfos()
        {
            var recipients = new List<RecipientInformation>();
            foreach (Asn1Encodable info in envelopedData.RecipientInfos)
            {
                // Version, originator, algorithm, then the RecipientInfGamma, which wraps its
                // sequence once more.
                Asn1Sequence gamma = Asn1Sequence.GetInstance(Asn1Sequence.GetInstance(info)[3]);
                recipients.Add(new RecipientInformation(new CpTumar.RecipientInfGamma((DerSequence)gamma[0])));
            }
            return new RecipientInformationStore(recipients);
        }

        public AttributeTable GetUnprotectedAttributes()
        {
            return envelopedData.UnprotectedAttrs == null ? null : new AttributeTable(envelopedData.UnprotectedAttrs);
        }
    }

    /// <summary>
    /// The EnvelopedData that GammaEnvelopedCMS.Encrypt writes. Unlike BouncyCastle's, it takes
    /// the provider's recipient infos as they are.
    /// </summary>
    internal class EnvelopedData : Asn1Encodable
    {
        private readonly OriginatorInfo originatorInfo;
        private readonly Asn1Set recipientInfos;
        private readonly EncryptedContentInfo encryptedContentInfo;
        private readonly Asn1Set unprotectedAttrs;

        public EnvelopedData(OriginatorInfo originatorInfo, Asn1Set recipientInfos, EncryptedContentInfo encryptedContentInfo, Asn1Set unprotectedAttrs)
        {
            this.originatorInfo = originatorInfo;
            this.recipientInfos = recipientInfos;
            this.encryptedContentInfo = encryptedContentInfo;
            this.unprotectedAttrs = unprotectedAttrs;
        }

        public override Asn1Object ToAsn1Object()
        {
            // RFC 5652: version 2 with an originator or unprotected attributes, else 0.
            var v = new Asn1EncodableVector(new DerInteger(originatorInfo != null || unprotectedAttrs != null ? 2 : 0));
            v.AddOptionalTagged(false, 0, originatorInfo);
            v.Add(recipientInfos, encryptedContentInfo);
            v.AddOptionalTagged(false, 1, unprotectedAttrs);
            return new BerSequence(v);
        }
    }

    internal class RecipientInformationStore
    {
        private readonly List<RecipientInformation> recipients;

        internal RecipientInformationStore(List<RecipientInformation> recipients)
        {
            this.recipients = recipients;
        }

        public System.Collections.ICollection GetRecipients()
        {
            return recipients;
        }
    }

    /// <summary>
    /// One recipient of an envelope. rid.KeyIdentifier holds the DER of the recipient
    /// certificate's serial number.
    /// </summary>
    internal class RecipientInformation
    {
        internal readonly RecipientID rid;
        private readonly byte[] encryptedKey;

        internal RecipientInformation(CpTumar.RecipientInfGamma info)
        {
            rid = new RecipientID { KeyIdentifier = info.SerialNumber.GetDerEncoded(), SerialNumber = info.SerialNumber.Value, Issuer = info.Issuer };
            encryptedKey = info.KeySecret;
        }

        /// <summary>
        /// Opens the exchange key at the profile URL, imports the session key with it and
        /// decrypts the content.
        /// </summary>
        public byte[] GetContent(string profileUrl, byte[] content)
        {
            IntPtr hProv = IntPtr.Zero, hExchangeKey = IntPtr.Zero, hSessionKey = IntPtr.Zero;
            try
            {
                CpTumar.CPAcquireContext(out hProv, profileUrl, 0);
                if (!CpTumar.CPGetUserKey(hProv, CpTumar.AT_KEYEXCHANGE, out hExchangeKey))
                    throw new CmsException("CPGetUserKey error - " + CpTumar.GetLastErrorCSP(hProv));
                if (!CpTumar.CPImportKey(hProv, encryptedKey, (uint)encryptedKey.Length, hExchangeKey, 0, out hSessionKey))
                    throw new CmsException("CPImportKey error - " + CpTumar.GetLastErrorCSP(hProv));
                byte[] data = (byte[])content.Clone();
                uint len = (uint)data.Length;
                if (!CpTumar.CPDecrypt(hProv, hSessionKey, IntPtr.Zero, true, 0, data, ref len))
                    throw new CmsException("CPDecrypt error - " + CpTumar.GetLastErrorCSP(hProv));
                return data;
            }
            finally
            {
                if (hSessionKey != IntPtr.Zero) CpTumar.CPDestroyKey(hProv, hSessionKey);
                if (hExchangeKey != IntPtr.Zero) CpTumar.CPDestroyKey(hProv, hExchangeKey);
                if (hProv != IntPtr.Zero) CpTumar.CPReleaseContext(hProv, 0);
            }
        }
    }

    internal static class CmsUtilities
    {
        /// <summary>
        /// Largest object length the ASN.1 parsers accept.
        /// </summary>
        internal static readonly int MaximumMemory = int.MaxValue;
    }
}
