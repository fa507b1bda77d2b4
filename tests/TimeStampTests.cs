using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text;
using Kz.BelvaTro.CPWrapper;
using Kz.BelvaTro.TSA;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities;
using Xunit;
using Attribute = Org.BouncyCastle.Asn1.Cms.Attribute;

namespace Security.Tests
{
    public class TimeStampTests
    {
        private static readonly byte[] Data = Encoding.ASCII.GetBytes("Contract 7");

        private static string Profile()
        {
            string url = "";
            CpTumar.ConvertProfileToUrl(Demo.Pki("gost256.p12"), Demo.Password, "", ref url);
            return url;
        }

        /// <summary>
        /// TSPRequest's request, formed behind its licence check.
        /// </summary>
        private static byte[] FormRequest()
        {
            var request = (TSPRequest)RuntimeHelpers.GetUninitializedObject(typeof(TSPRequest));
            return (byte[])typeof(TSPRequest).GetMethod("FormTSP", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(request, new object[] { Profile(), Data, true });
        }

        private static byte[] Gost3411(byte[] data)
        {
            var digest = new Gost3411Digest();
            digest.BlockUpdate(data, 0, data.Length);
            byte[] hash = new byte[32];
            digest.DoFinal(hash, 0);
            return hash;
        }

        [Fact]
        public void TspRequest_IsRefusedWithoutLicence_AndFormsAnRfc3161Request()
        {
            Assert.Contains("лицензией", Assert.Throws<Exception>(() => new TSPRequest(Profile(), Data, true)).Message);

            foreach (byte[] encoded in new[] { FormRequest(), ((TSP)RuntimeHelpers.GetUninitializedObject(typeof(TSP))).FormTSP(Profile(), Data, false) })
            {
                var request = new TimeStampRequest(encoded);
                var response = new TimeStampResponse(Demo.Post(Demo.Server.TsaUrl, encoded));
                response.Validate(request);
                Assert.Equal("1.2.643.2.2.9", request.MessageImprintAlgOid);
                Assert.Equal(Gost3411(Data), request.GetMessageImprintDigest());
                Assert.Equal("1.2.3", response.TimeStampToken.TimeStampInfo.Policy);
            }
        }

        [Fact]
        public void TspResponce_ChecksTheAnswerAndReadsItsFields()
        {
            var request = new TimeStampRequest(FormRequest());
            byte[] answer = Demo.Post(Demo.Server.TsaUrl, request.GetEncoded());
            var token = new TimeStampResponse(answer).TimeStampToken;
            byte[] tsaCert = File.ReadAllBytes(Demo.Pki("tsa.cer"));
            var attribute = new Attribute(PkcsObjectIdentifiers.IdAASignatureTimeStampToken, new DerSet(token.ToCmsSignedData().ContentInfo));

            var fromBytes = new TSPResponce(answer, tsaCert);
            var fromAttribute = new TSPResponce((object)attribute, tsaCert);

            foreach (var response in new[] { fromBytes, fromAttribute })
            {
                Assert.Equal(0, response.GetStatus());
                Assert.Equal(Gost3411(Data), response.GetHash());
                Assert.Equal("1.2.3", Encoding.ASCII.GetString(response.GetPolicy()));
                Assert.Equal(token.TimeStampInfo.TstInfo.GenTime.TimeString, Encoding.ASCII.GetString(response.GetTime()));
                Assert.Equal(token.TimeStampInfo.SerialNumber.ToByteArray(), response.GetSN());
                Assert.Equal(request.Nonce.ToByteArray(), response.GetNonce());
                Assert.Equal(Demo.Cert("tsa.cer").SubjectDN, X509Name.GetInstance(response.GetServerCertDN()));
                Assert.Equal(new byte[] { 0x10, 0x06 }, response.GetServerCertSN());
            }
            Assert.Same(answer, fromBytes.GetEncoded());
            Assert.Contains("лицензией", Assert.Throws<Exception>(() => new TSPResponce(attribute, tsaCert)).Message);
        }

        [Fact]
        public void TspVerify_RejectsAnotherKeyAndAChangedAnswer()
        {
            byte[] answer = Demo.Post(Demo.Server.TsaUrl, FormRequest());
            var tsp = (TSP)RuntimeHelpers.GetUninitializedObject(typeof(TSP));
            // The signed policy 1.2.3 becomes 1.2.4.
            byte[] changed = Arrays.Clone(answer);
            changed[changed.AsSpan().IndexOf(new byte[] { 0x06, 0x02, 0x2A, 0x03 }) + 3] = 0x04;

            Assert.True(tsp.VerifyTSP(File.ReadAllBytes(Demo.Pki("tsa.cer")), answer));
            Assert.Equal(0, tsp.status);
            Assert.Equal(new byte[] { 0x10, 0x06 }, tsp.sn_cert);
            Assert.Throws<Win32Exception>(() => new TSPResponce(answer, File.ReadAllBytes(Demo.Pki("ocsp.cer"))));
            Assert.Throws<Win32Exception>(() => tsp.VerifyTSP(File.ReadAllBytes(Demo.Pki("ocsp.cer")), answer));
            Assert.Throws<Win32Exception>(() => tsp.VerifyTSP(File.ReadAllBytes(Demo.Pki("tsa.cer")), changed));
        }
    }
}
