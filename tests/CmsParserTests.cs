using Kz.BelvaTro.Cms;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Cms;
using Xunit;

namespace Security.Tests
{
    public class CmsParserTests
    {
        /// <summary>
        /// Exposes the protected contentInfo that the base constructor parses.
        /// </summary>
        private sealed class ContentParser : Kz.BelvaTro.Cms.CmsContentInfoParser
        {
            public ContentParser(Stream data) : base(data) { }

            public string ContentType => contentInfo.ContentType.Id;
        }

        [Fact]
        public void Subclass_ReadsContentInfo_AndCloseClosesTheStream()
        {
            byte[] encoded = new ContentInfo(CmsObjectIdentifiers.Data, new DerOctetString(new byte[] { 1, 2 })).GetEncoded();
            var stream = new MemoryStream(encoded);
            var parser = new ContentParser(stream);

            Assert.Equal(CmsObjectIdentifiers.Data.Id, parser.ContentType);
            parser.Close();
            // Close also closes the wrapped stream.
            Assert.False(stream.CanRead);
        }

        [Fact]
        public void Subclass_ReportsBadInput()
        {
            Assert.Throws<ArgumentNullException>(() => new ContentParser(null));
            // Valid DER that is not a ContentInfo gives CmsException.
            Assert.Throws<CmsException>(() => new ContentParser(new MemoryStream(new DerInteger(5).GetEncoded())));
        }
    }
}
