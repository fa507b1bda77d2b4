using Kz.BelvaTro.Cades;
using Kz.BelvaTro.Cms;
using Xunit;

namespace Security.Tests
{
    public class VerificationResultTests
    {
        [Fact]
        public void ResultWithoutSigners_ListsErrorsAndWarnings()
        {
            var result = new CadesVerificationResult();
            result.Errors.Add("bad hash");
            result.Warnings.Add("old CRL");

            string text = result.GetResultToString();

            Assert.Contains("Errors:\n  - bad hash", text.Replace("\r", ""));
            Assert.Contains("Warnings:\n  - old CRL", text.Replace("\r", ""));
            Assert.EndsWith("No signers found." + Environment.NewLine, text);
        }

        [Fact]
        public void ResultWithSigners_NumbersEachSigner()
        {
            var result = new CadesVerificationResult();
            result.Signers.Add(new SignerVerificationResult { IsSignatureValid = true, TimestampAuthority = "TSA one" });
            result.Signers.Add(new SignerVerificationResult { TimestampAuthority = "TSA two" });

            string text = result.GetResultToString();

            Assert.DoesNotContain("Errors:", text);
            Assert.DoesNotContain("No signers found.", text);
            Assert.True(text.IndexOf("--- Signer 1 ---") < text.IndexOf("TSA one"));
            Assert.True(text.IndexOf("--- Signer 2 ---") < text.IndexOf("TSA two"));
        }
    }
}
