using System.Text;
using Kz.BelvaTro.Crypto;
using Kz.BelvaTro.Xml;
using Xunit;

namespace Security.Tests
{
    public class XmlTests
    {
        private const string Document = "<?xml version=\"1.0\" encoding=\"utf-8\"?><order xmlns=\"urn:demo\"><item id=\"part1\">Paper</item><total>42</total></order>";

        private static MemoryStream Input() => new MemoryStream(Encoding.UTF8.GetBytes(Document));

        private static bool Verify(byte[] signed) => new XmlSigned().VerifyXmlFile(new MemoryStream(signed));

        [Theory]
        [InlineData("gost256.p12", "gostr34102012-gostr34112012-256", "gostr34112012-256")]
        [InlineData("gost512.p12", "gostr34102015-gostr34112015-512", "gostr34112015-512")]
        [InlineData("gost2001.p12", "gost34310-gost34311", "gost34311")]
        public void SignXmlFile_EachOverloadWritesADocumentThatVerifies(string container, string signatureMethod, string digestMethod)
        {
            string dir = Demo.TempDir(), source = Path.Combine(dir, "in.xml");
            File.WriteAllText(source, Document);
            var profile = new TumarProfile(Demo.Pki(container), Demo.Password, 0);
            using var pair = new AsymmetricCipherKeyPair(Demo.Pki(container), Demo.Password);
            var signer = new XmlSigned();
            var outputs = new List<byte[]>();

            signer.SignXmlFile(Input(), pair.Private, pair.user_certificate);
            outputs.Add(signer.outputSignatureBytes);
            var toStream = new MemoryStream();
            signer.SignXmlFile(Input(), toStream, File.OpenRead(Demo.Pki(container)), Demo.Password);
            outputs.Add(toStream.ToArray());
            signer.SignXmlFile(source, Path.Combine(dir, "3.xml"), Demo.Pki(container), Demo.Password);
            outputs.Add(File.ReadAllBytes(Path.Combine(dir, "3.xml")));
            signer.SignXmlFile(source, Path.Combine(dir, "4.xml"), profile);
            outputs.Add(File.ReadAllBytes(Path.Combine(dir, "4.xml")));
            toStream = new MemoryStream();
            signer.SignXmlFile(Input(), toStream, profile);
            outputs.Add(toStream.ToArray());

            foreach (byte[] signed in outputs)
            {
                string text = Encoding.UTF8.GetString(signed);
                Assert.Contains(signatureMethod + "\"", text.Split("SignatureMethod")[1]);
                Assert.Contains(digestMethod + "\"", text);
                Assert.True(Verify(signed), signer.GetLastError());
            }
        }

        [Theory]
        [InlineData("gost256.p12")]
        [InlineData("gost2001.p12")]
        public void SignXmlAttribute_EachOverloadSignsTheElement(string container)
        {
            string dir = Demo.TempDir(), source = Path.Combine(dir, "in.xml");
            File.WriteAllText(source, Document);
            var profile = new TumarProfile(Demo.Pki(container), Demo.Password, 0);
            var signer = new XmlSigned();

            var first = new MemoryStream();
            signer.SignXmlAttribute(Input(), first, "part1", File.OpenRead(Demo.Pki(container)), Demo.Password);
            signer.SignXmlAttribute(source, Path.Combine(dir, "2.xml"), "part1", Demo.Pki(container), Demo.Password);
            signer.SignXmlAttribute(source, Path.Combine(dir, "3.xml"), "part1", profile);
            var fourth = new MemoryStream();
            signer.SignXmlAttribute(Input(), fourth, "part1", profile);
            // The reference names the id that the document holds, whatever name the caller gives.
            var byName = new MemoryStream();
            signer.SignXmlAttribute(Input(), byName, "item", profile);

            foreach (byte[] signed in new[] { first.ToArray(), File.ReadAllBytes(Path.Combine(dir, "2.xml")), File.ReadAllBytes(Path.Combine(dir, "3.xml")), fourth.ToArray(), byName.ToArray() })
            {
                Assert.Contains("Reference URI=\"#part1\"", Encoding.UTF8.GetString(signed));
                Assert.True(Verify(signed), signer.GetLastError());
            }
            Assert.True(new XmlSigned().VerifyXmlFile(Path.Combine(dir, "3.xml")));
            // One verifier takes an element signature, then a whole-document one.
            var whole = new MemoryStream();
            signer.SignXmlFile(Input(), whole, profile);
            var verifier = new XmlSigned();
            Assert.True(verifier.VerifyXmlFile(new MemoryStream(fourth.ToArray())));
            Assert.True(verifier.VerifyXmlFile(new MemoryStream(whole.ToArray())), verifier.GetLastError());
        }

        [Fact]
        public void VerifyXmlFile_RejectsChangedDocumentsAndSignatures()
        {
            var signer = new XmlSigned();
            var signed = new MemoryStream();
            signer.SignXmlFile(Input(), signed, new TumarProfile(Demo.Pki("gost256.p12"), Demo.Password, 0));
            string text = Encoding.UTF8.GetString(signed.ToArray());
            string value = text.Split("SignatureValue")[1].Split('>')[1].Split('<')[0];
            string otherValue = (value[0] == 'A' ? "B" : "A") + value[1..];

            Assert.False(Verify(Encoding.UTF8.GetBytes(text.Replace("42", "43"))));
            Assert.Equal("Bad hash", signer.GetLastError());
            Assert.False(Verify(Encoding.UTF8.GetBytes(text.Replace(value, otherValue))));
            Assert.Equal("Bad signature", signer.GetLastError());
        }

        [Fact]
        public void SignXmlFile_WithWrongPasswordWritesNothing()
        {
            var signer = new XmlSigned();
            var output = new MemoryStream();

            signer.SignXmlFile(Input(), output, File.OpenRead(Demo.Pki("gost256.p12")), "wrong");

            Assert.Equal(0, output.Length);
            Assert.Contains(unchecked((int)0x8010006B).ToString(), signer.GetLastError());
        }
    }
}
