using Kz.BelvaTro.Cms;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Xunit;

namespace Security.Tests
{
    public class CmsAttributeTests
    {
        [Fact]
        public void Add_StoresEachKindOfValue()
        {
            var set = new CmsAttributeSet();
            var time = new DateTime(2026, 12, 14, 10, 30, 0, DateTimeKind.Utc);
            set.Add(CmsAttributes.ContentType.Id, new byte[] { 1 });
            set.Add(CmsAttributes.SigningTime.Id, time);
            set.Add(CmsAttributes.MessageDigest.Id, new byte[] { 1, 2, 3 });
            set.Add("1.2.3.4", "text");
            set.Add("1.2.3.5", new byte[] { 9 });

            // The content type is left to the CMS generator.
            Assert.Equal(4, set.Attributes.Count);
            // Signing time is kept as an encoded ASN.1 Time, and entries keep the order they were
            // added in.
            Assert.Equal(time, Time.GetInstance(Asn1Object.FromByteArray(set.Attributes[0].Value)).ToDateTime());
            Assert.Equal(new byte[] { 1, 2, 3 }, set.Attributes[1].Value);
            // A string value is stored as its UTF-8 bytes.
            Assert.Equal("text", System.Text.Encoding.UTF8.GetString(set.Attributes[2].Value));
            Assert.Equal(new byte[] { 9 }, set.Attributes[3].Value);
        }

        [Fact]
        public void Add_RejectsWrongValues()
        {
            var set = new CmsAttributeSet();
            // An empty OID gives ArgumentNullException, not ArgumentException.
            Assert.Throws<ArgumentNullException>(() => set.Add("", new byte[1]));
            Assert.Throws<ArgumentException>(() => set.Add(CmsAttributes.SigningTime.Id, "today"));
            Assert.Throws<ArgumentException>(() => set.Add(CmsAttributes.ContentHint.Id, "hint"));
            Assert.Throws<ArgumentException>(() => set.Add("1.2.3.4", 42));
            // A rejected Add leaves the set unchanged.
            Assert.Empty(set.Attributes);
        }
    }
}
