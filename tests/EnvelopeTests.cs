using System.Runtime.CompilerServices;
using System.Text;
using Kz.BelvaTro.Cms;
using Kz.BelvaTro.Crypto;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Xunit;

namespace Security.Tests
{
    public class EnvelopeTests
    {
        private static readonly byte[] Secret = Encoding.UTF8.GetBytes("Quarterly report: confidential");

        /// <summary>
        /// An envelope object made behind the licence check, with the fields its constructor sets.
        /// </summary>
        private static GammaEnvelopedCMS Envelope(bool toEncrypt, TumarProfile profile)
        {
            var envelope = (GammaEnvelopedCMS)RuntimeHelpers.GetUninitializedObject(typeof(GammaEnvelopedCMS));
            typeof(GammaEnvelopedCMS).GetField("enc", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(envelope, toEncrypt);
            envelope.attributesVector = new Asn1EncodableVector();
            envelope.profile = profile;
            return envelope;
        }

        private static TumarProfile Recipient() => new TumarProfile(Demo.Pki("gost256.p12"), Demo.Password, 0);

        private static byte[] Encrypt(Action<GammaEnvelopedCMS> addAttributes = null)
        {
            var sender = new TumarProfile(Demo.Pki("gost512.p12"), Demo.Password, 0);
            var envelope = Envelope(true, sender);
            envelope.sender_cert = sender.keys[0].x509Certificate;
            envelope.responder_cert = Recipient().keys.Single(k => k.keySpec == 1).x509Certificate;
            addAttributes?.Invoke(envelope);
            return envelope.Encrypt((byte[])Secret.Clone());
        }

        [Fact]
        public void EncryptAndDecrypt_RoundTripWithAttributes()
        {
            byte[] token = new Org.BouncyCastle.Tsp.TimeStampResponse(Demo.Post(Demo.Server.TsaUrl,
                new Org.BouncyCastle.Tsp.TimeStampRequestGenerator().Generate(Org.BouncyCastle.Tsp.TspAlgorithms.Gost3411, new byte[32]).GetEncoded())).TimeStampToken.GetEncoded();
            byte[] ocsp = OcspTests.Answer(Demo.Cert("tsa.cer").SerialNumber);
            Assert.Contains("лицензией", Assert.Throws<Exception>(() => new GammaEnvelopedCMS(true)).Message);

            byte[] sealedData = Encrypt(e =>
            {
                e.AddSigningTime();
                e.AddTSP(token);
                e.AddOCSP(ocsp);
            });
            var reader = Envelope(false, Recipient());
            byte[] opened = reader.Decrypt(sealedData);

            Assert.DoesNotContain(Encoding.UTF8.GetString(sealedData), "confidential");
            Assert.Equal(Secret, opened);
            var attributes = reader.AttributeSet.Attributes.ToDictionary(a => a.Oid, a => a.Value);
            Assert.Equal(3, attributes.Count);
            Assert.True(attributes.ContainsKey(CmsAttributes.SigningTime.Id));
            Assert.Equal(token, attributes["1.2.840.113549.1.9.16.2.14"]);
            Assert.Equal(ocsp, attributes["1.3.6.1.5.5.7.48.1.1"]);
        }

        [Fact]
        public void EnvelopeErrors_AreReported()
        {
            byte[] sealedData = Encrypt();
            var noCertificate = Envelope(true, Recipient());
            byte[] damaged = (byte[])sealedData.Clone();
            damaged[damaged.Length - Secret.Length - 40] ^= 1;

            Assert.Throws<ArgumentNullException>(() => Envelope(true, null).Encrypt(Secret));
            Assert.Throws<ArgumentNullException>(() => noCertificate.Encrypt(Secret));
            Assert.Throws<ArgumentException>(() => { var e = Envelope(false, Recipient()); e.sender_cert = e.responder_cert = Demo.Cert("ca.cer"); e.Encrypt(Secret); });
            Assert.Throws<Exception>(() => Envelope(true, Recipient()).Decrypt(sealedData));
            Assert.Null(Envelope(false, new TumarProfile(Demo.Pki("gost512.p12"), Demo.Password, 0)).Decrypt(sealedData));
            Assert.Throws<Exception>(() => Envelope(false, Recipient()).Decrypt(damaged));
        }
    }
}
