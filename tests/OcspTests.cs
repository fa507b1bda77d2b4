using System.ComponentModel;
using Kz.BelvaTro.CPWrapper;
using Kz.BelvaTro.OCSP;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Utilities;
using Xunit;
using Attribute = Org.BouncyCastle.Asn1.Cms.Attribute;

namespace Security.Tests
{
    public class OcspTests
    {
        /// <summary>
        /// The stand-in's answer about a serial number of the demo CA.
        /// </summary>
        internal static byte[] Answer(BigInteger serial)
        {
            var generator = new OcspReqGenerator();
            generator.AddRequest(new CertificateID(CertificateID.HashSha1, Demo.Cert("ca.cer"), serial));
            return Demo.Post(Demo.Server.OcspUrl, generator.Generate().GetEncoded());
        }

        [Fact]
        public void OcspResponce_ReadsGoodRevokedAndUnknownAnswers()
        {
            string profile = "";
            CpTumar.ConvertProfileToUrl(Demo.Pki("gost256.p12"), Demo.Password, "", ref profile);
            byte[] good = Answer(Demo.Cert("tsa.cer").SerialNumber);
            byte[] revoked = Answer(Demo.Cert("revoked.cer").SerialNumber);
            var unknown = new Attribute(new DerObjectIdentifier("1.3.6.1.5.5.7.48.1.1"), new DerSet(Asn1Object.FromByteArray(Answer(BigInteger.ValueOf(0x7777)))));

            var answers = new[] { new OCSPResponce(profile, good), new OCSPResponce(revoked), new OCSPResponce((object)unknown) };

            Assert.All(answers, a => Assert.True(a.verify));
            Assert.All(answers, a => Assert.Equal(Demo.Cert("ocsp.cer").GetEncoded(), a.SignerCert.RawData));
            Assert.Equal(new[] { 0, 1, 2 }, answers.Select(a => a.Status));
            Assert.Equal(CpTumar.REASON_keyCompromise, answers[1].Reason);
            Assert.Equal("20250601000000Z", answers[1].RefreshTime);
            Assert.Equal("", answers[0].RefreshTime);
        }

        [Fact]
        public void OcspResponce_RejectsChangedAnswersAndOtherObjects()
        {
            // The TSA's serial 0x1006 in the signed answer becomes 0x1007.
            byte[] changed = Arrays.Clone(Answer(Demo.Cert("tsa.cer").SerialNumber));
            int at = changed.AsSpan().IndexOf(new byte[] { 0x02, 0x02, 0x10, 0x06 });
            changed[at + 3] = 0x07;

            Assert.Throws<Win32Exception>(() => new OCSPResponce(changed));
            Assert.Throws<ArgumentException>(() => new OCSPResponce((object)"answer"));
        }
    }
}
