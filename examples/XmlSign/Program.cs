// Opens the demo key container, signs an XML document with its GOST 2012-256 key and verifies
// the signature. Run: dotnet run --project examples/XmlSign
using System.Text;
using Kz.BelvaTro.Crypto;
using Kz.BelvaTro.Xml;

string container = Path.Combine(AppContext.BaseDirectory, "pki", "gost256.p12");
var profile = new TumarProfile(container, "demo-pass", 0);
Console.WriteLine($"Container {container}: {profile.key_count} keys");

var document = new MemoryStream(Encoding.UTF8.GetBytes("<order><item>Paper</item><total>42</total></order>"));
var signed = new MemoryStream();
var signer = new XmlSigned();
signer.SignXmlFile(document, signed, profile);
Console.WriteLine(Encoding.UTF8.GetString(signed.ToArray()));

var verifier = new XmlSigned();
bool valid = verifier.VerifyXmlFile(new MemoryStream(signed.ToArray()));
Console.WriteLine(valid ? "Signature verified, signer: " + verifier.SignerName : "Verification failed: " + verifier.GetLastError());
return valid ? 0 : 1;
