using System.Text;
using Kz.BelvaTro.Cms;
using Kz.BelvaTro.CPWrapper;
using Kz.BelvaTro.Crypto;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.X509;
using Xunit;

namespace Security.Tests
{
    public class CmsTests
    {
        private static readonly byte[] Content = Encoding.ASCII.GetBytes("Payment order 42");

        /// <summary>
        /// The key of the given spec from a demo container, with its certificate.
        /// </summary>
        internal static AsymmetricCipherKeyPair Key(string container, int keySpec = 2)
            => new TumarProfile(Demo.Pki(container), Demo.Password, 0).keys.First(k => k.keySpec == keySpec);

        /// <summary>
        /// CADESCms(1) signs CAdES-BES. Without the chain no certificates are embedded.
        /// </summary>
        internal static byte[] SignBes(AsymmetricCipherKeyPair key, bool withChain = true)
        {
            var cades = new CADESCms(1) { privateKey = key.Private, input = Content };
            cades.signingParameters.SigningCertificate = key.x509Certificate;
            if (withChain)
                cades.signingParameters.CertificateChain = new List<X509Certificate> { key.x509Certificate, key.CA_X509Certificate };
            return cades.GenerateCMS();
        }

        [Theory]
        [InlineData("gost256.p12", 2, "1.2.643.7.1.1.3.2")]
        [InlineData("gost512.p12", 2, "1.2.643.7.1.1.3.3")]
        [InlineData("gost2001.p12", 2, "1.2.643.2.2.3")]
        [InlineData("rsa.p12", 1, "1.2.840.113549.1.1.5")]
        public void CadesBes_SignsAndVerifies(string container, int keySpec, string signatureOid)
        {
            var key = Key(container, keySpec);
            byte[] message = SignBes(key);

            var verifier = new CADESCms(1) { input = message };
            Assert.True(verifier.VerifyCMS());
            Assert.True(verifier.VerifyCMS(key.x509Certificate));
            Assert.Equal(Content, verifier.GetSignedData());
            // Certificates come back in the order the chain listed them.
            Assert.Equal(new[] { key.x509Certificate, key.CA_X509Certificate }, verifier.GetCMSCertificates());
            Assert.Equal(CmsObjectIdentifiers.Data.Id, verifier.GetContentType());
            Assert.Equal(signatureOid, verifier.verificationResult.Signers.Single().SignatureAlgorithm);
        }

        [Fact]
        public void CadesBes_FailsForMissingKeyInputCertificateAndChangedContent()
        {
            var key = Key("gost256.p12");
            var noKey = new CADESCms(1) { input = Content };
            var noInput = new CADESCms(1) { privateKey = key.Private };
            byte[] withoutCertificates = SignBes(key, withChain: false);
            byte[] message = SignBes(key);
            int at = IndexOf(message, Content);
            // Flipping the low bit of the first content byte leaves the length as it was but
            // breaks the digest.
            message[at] ^= 1;

            Assert.Contains("privateKey", Assert.Throws<Exception>(() => noKey.GenerateCMS()).Message);
            Assert.Contains("input", Assert.Throws<Exception>(() => noInput.GenerateCMS()).Message);
            // With no embedded certificate and none given, VerifyCMS throws. Given the
            // certificate, it verifies.
            Assert.Throws<ArgumentNullException>(() => new CADESCms(1) { input = withoutCertificates }.VerifyCMS());
            Assert.True(new CADESCms(1) { input = withoutCertificates }.VerifyCMS(key.x509Certificate));
            // Wrapping in ThrowsAny passes whether VerifyCMS throws or returns false, since a
            // false Assert.True throws.
            Assert.ThrowsAny<Exception>(() => Assert.True(new CADESCms(1) { input = message }.VerifyCMS()));
        }

        private static int IndexOf(byte[] data, byte[] part)
        {
            // The bound is inclusive, so a match ending at the last byte is found. -1 means no
            // match.
            for (int i = 0; i <= data.Length - part.Length; i++)
            {
                if (data.AsSpan(i, part.Length).SequenceEqual(part))
                    return i;
            }
            return -1;
        }

        private static bool VerifiesDetached(byte[] signature, byte[] content, X509Certificate cert)
        {
            var signed = new CmsSignedData(new CmsProcessableByteArray(content), signature);
            return signed.GetSignerInfos().GetSigners().All(s => s.Verify(cert));
        }

        [Fact]
        public void GostCmsAndDetached_AreRefusedWithoutLicence()
        {
            var key = Key("gost256.p12");
            var detached = new GostCMSDetached { privateKey = key.Private, input = Content, content = Content };
            var attached = new GostCMS { privateKey = key.Private, input = SignBes(key) };

            // Matched on a word of the Russian refusal message.
            Assert.Contains("лицензией", Assert.Throws<Exception>(() => detached.GenerateCMS()).Message);
            Assert.Contains("лицензией", Assert.Throws<Exception>(() => detached.VerifyCMS()).Message);
            Assert.Contains("лицензией", Assert.Throws<Exception>(() => attached.VerifyCMS()).Message);
        }

        [Fact]
        public void DetachedGenerateCMSInt_SignsTheContent()
        {
            var key = Key("gost256.p12");
            var detached = new GostCMSDetached { privateKey = key.Private, signerCertificate = key.x509Certificate, input = Content };

            // GenerateCMSInt signs even though GenerateCMS is refused in the test above.
            detached.GenerateCMSInt(CpTumar.CALG_TSTRIBOG32);

            var signed = new CmsSignedData(new CmsProcessableByteArray(Content), detached.output);
            // The output is detached: it holds no content of its own.
            Assert.Null(new CmsSignedData(detached.output).SignedContent);
            Assert.All(signed.GetSignerInfos().GetSigners(), s => Assert.True(s.Verify(signed.GetCertificates().EnumerateMatches(s.SignerID).Single())));
            Assert.True(VerifiesDetached(detached.output, Content, key.x509Certificate));
            Assert.ThrowsAny<Exception>(() => Assert.True(VerifiesDetached(detached.output, Encoding.ASCII.GetBytes("Payment order 43"), key.x509Certificate)));
            // A SHA-1 hash is rejected for this GOST key.
            Assert.Throws<Exception>(() => detached.GenerateCMSInt(CpTumar.CALG_SHA_160));
        }

        private static CmsAttributeSet Attributes(params string[] notes)
        {
            var set = new CmsAttributeSet();
            for (int i = 0; i < notes.Length; i++)
                set.Add("1.2.398.3.1." + i, new DerUtf8String(notes[i]).GetEncoded());
            return set;
        }

        /// <summary>
        /// One message with the signers of both.
        /// </summary>
        private static byte[] BothSigners(byte[] first, byte[] second)
        {
            var signed = new CmsSignedData(first);
            var signers = signed.GetSignerInfos().GetSigners().Concat(new CmsSignedData(second).GetSignerInfos().GetSigners()).ToList();
            return CmsSignedData.ReplaceSigners(signed, new SignerInformationStore(signers)).GetEncoded();
        }

        [Fact]
        public void ReplaceUnsignedAttribute_ReplacesThemInBothKinds()
        {
            var key = Key("gost256.p12");
            var other = Key("gost512.p12");
            var detached = new GostCMSDetached { privateKey = key.Private, signerCertificate = key.x509Certificate, input = Content };
            detached.GenerateCMSInt(CpTumar.CALG_TSTRIBOG32);
            byte[] first = detached.output;
            // The same object is reused, so the second signature comes from the 512-bit key.
            detached.privateKey = other.Private;
            detached.signerCertificate = other.x509Certificate;
            detached.GenerateCMSInt(CpTumar.CALG_TSTRIBOG64);
            detached.input = BothSigners(first, detached.output);
            var attached = new GostCMS { input = BothSigners(SignBes(key), SignBes(other)) };

            detached.ReplaceUnsignedAttribute(Attributes("first", "second"));
            attached.ReplaceUnsignedAttribute(Attributes("first", "second"));

            foreach (byte[] output in new[] { detached.output, attached.output })
            {
                // Both signers stay, and one of them has the new attributes.
                var signers = new CmsSignedData(output).GetSignerInfos().GetSigners();
                Assert.Equal(2, signers.Count);
                // Exactly one signer gets the attributes, but the test does not fix which one.
                SignerInformation signer = signers.Single(s => s.UnsignedAttributes != null);
                Assert.Equal(2, signer.UnsignedAttributes.Count);
                Assert.Equal("second", DerUtf8String.GetInstance(signer.UnsignedAttributes[new DerObjectIdentifier("1.2.398.3.1.1")].AttrValues[0]).GetString());
                var signed = new CmsSignedData(new CmsProcessableByteArray(Content), output);
                // Unsigned attributes lie outside the signed data, so both signatures still verify
                // after the change.
                Assert.All(signed.GetSignerInfos().GetSigners(), s => Assert.True(s.Verify(new[] { key, other }.Single(k => s.SignerID.Match(k.x509Certificate)).x509Certificate)));
            }
            Assert.Equal(Content, attached.Content);
        }

        [Fact]
        public void AttributeConverter_RoundTripsTheSet()
        {
            var time = new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc);
            CmsAttributeSet set = Attributes("note");
            set.Add(CmsAttributes.SigningTime.Id, time);

            AttributeTable table = GostCMS.CmsAttributeAsn1Converter.ToAsn1(set);
            CmsAttributeSet back = GostCMS.CmsAttributeAsn1Converter.FromAsn1(table);

            // The round trip keeps both the order and the exact value bytes.
            Assert.Equal(set.Attributes.Select(a => (a.Oid, a.Value)), back.Attributes.Select(a => (a.Oid, a.Value)));
            // An empty set gives a null table, and a null table gives a null set.
            Assert.Null(GostCMS.CmsAttributeAsn1Converter.ToAsn1(new CmsAttributeSet()));
            Assert.Null(GostCMS.CmsAttributeAsn1Converter.FromAsn1(null));
        }
    }
}
