using Kz.BelvaTro.Cms;
using Xunit;

namespace Security.Tests
{
    public class LicenceTests
    {
        [Fact]
        public void GostCmsGenerate_IsRefusedWithoutLicence()
        {
            var cms = new GostCMS { input = new byte[] { 1 } };

            var error = Assert.Throws<Exception>(() => cms.GenerateCMS());

            Assert.Contains("лицензией", error.Message);
            Assert.Null(cms.output);
        }
    }
}
