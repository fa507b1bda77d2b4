using System.Security.Cryptography.X509Certificates;
using Kz.BelvaTro.CPWrapper;
using Kz.BelvaTro.Crypto;
using Xunit;

namespace Security.Tests
{
    public class KeyTests
    {
        [Fact]
        public void ProfileConstructor_ReadsTheSigningKeyOfTheContainer()
        {
            using var pair = new AsymmetricCipherKeyPair(Demo.Pki("gost256.p12"), Demo.Password);

            Assert.Equal(2, pair.keySpec);
            Assert.Equal(10826, pair.AlgID);
            Assert.Equal(10826, pair.Private.Algid);
            Assert.Contains("GOST 2012-256 Sign", pair.x509Certificate.SubjectDN.ToString());
            Assert.Equal(Demo.Cert("ca.cer"), pair.CA_X509Certificate);
            Assert.Equal(new byte[] { 0x10, 0x01 }, pair.SerialNumber);
            Assert.EndsWith("gost256.p12?pass=demo-pass&sn=1001", pair.Private.url);
        }

        [Fact]
        public void BlobConstructor_OpensPfx()
        {
            using var pair = new AsymmetricCipherKeyPair(File.ReadAllBytes(Demo.Pki("gost512.p12")), true, Demo.Password);
            using var other = new AsymmetricCipherKeyPair(File.ReadAllBytes(Demo.Pki("gost2001.p12")), true, Demo.Password);
            // Each blob gets a file of its own, readable by this user only, which its URL reopens.
            string file = pair.Private.url[7..pair.Private.url.IndexOf('?')];
            var reopened = new AsymmetricKeyParameter(pair.Private.url, (int)CpTumar.AT_SIGNATURE);

            Assert.Equal(CpTumar.ECGostSign2015_512, pair.AlgID);
            Assert.Equal(new byte[] { 0x10, 0x03 }, pair.SerialNumber);
            Assert.Equal(CpTumar.ECGostSign2015_512, reopened.Algid);
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(file));
        }

        [Fact]
        public void Dispose_ReleasesEachHandleOnce()
        {
            string url = "";
            int refused = CpTumar.ConvertProfileToUrl("ldap://directory/key", Demo.Password, "", ref url);

            new AsymmetricCipherKeyPair(Demo.Pki("gost256.p12"), Demo.Password).Dispose();

            // No release failed since the refusal, so the provider's last error is still its code.
            Assert.Equal(refused, CpTumar.GetLastErrorCSP(IntPtr.Zero));
        }

        [Fact]
        public void TumarProfile_ReadsEveryKeyOfTheContainer()
        {
            var profile = new TumarProfile(Demo.Pki("gost256.p12"), Demo.Password, 0);
            var fromBlob = new TumarProfile(File.ReadAllBytes(Demo.Pki("gost2001.p12")), true, Demo.Password);

            Assert.Equal(2, profile.key_count);
            Assert.Equal((2, 10826), (profile.keys[0].keySpec, profile.keys[0].AlgID));
            Assert.Equal((1, 41045), (profile.keys[1].keySpec, profile.keys[1].AlgID));
            Assert.Equal(new byte[] { 0x10, 0x02 }, profile.keys[1].SerialNumber);
            Assert.Equal((1, CpTumar.ECGostSignature), (fromBlob.key_count, fromBlob.keys[0].AlgID));
        }

        [Fact]
        public void ConvertProfileToUrl_BuildsTheProfileUrl()
        {
            string url = "", withSerial = "";

            Assert.Equal(0, CpTumar.ConvertProfileToUrl(Demo.Pki("gost256.p12"), "p&ss", "", ref url));
            Assert.Equal(0, CpTumar.ConvertProfileToUrlSn(url, Demo.Password, new byte[] { 0x10, 0x02 }, ref withSerial));

            Assert.Equal("file://" + Demo.Pki("gost256.p12") + "?pass=p%26ss", url);
            Assert.Equal("file://" + Demo.Pki("gost256.p12") + "?pass=demo-pass&sn=1002", withSerial);
            Assert.NotEqual(0, CpTumar.ConvertProfileToUrl("ldap://directory/key", Demo.Password, "", ref url));
            string earlier = "earlier";
            Assert.Throws<Exception>(() => CpTumar.NewProfileFromPath(Demo.Pki("noextension"), Demo.Password, ref earlier));
        }

        [Fact]
        public void X509Certificate2Constructor_FindsTheContainerOfItsKey()
        {
            Demo.UseDemoStore();
            using var withKey = X509CertificateLoader.LoadPkcs12FromFile(Demo.Pki("rsa.p12"), Demo.Password);
            using var withoutKey = X509CertificateLoader.LoadCertificate(withKey.RawData);

            using var pair = new AsymmetricCipherKeyPair(withKey);
            using var publicOnly = new AsymmetricCipherKeyPair(withoutKey);

            Assert.Equal((2, CpTumar.RSA2048Signature), (pair.keySpec, pair.AlgID));
            Assert.Equal(withKey.RawData, pair.user_certificate);
            Assert.Equal(CpTumar.RSA2048Signature, publicOnly.Public.Algid);
            Assert.Null(publicOnly.Private);
        }

        [Fact]
        public void PublicKeyConstructors_ImportCertificateRawAndProfileKeys()
        {
            using var pair = new AsymmetricCipherKeyPair(Demo.Pki("gost256.p12"), Demo.Password);

            var fromCertificate = new AsymmetricKeyParameter(pair.user_certificate);
            var fromRaw = new AsymmetricKeyParameter(pair.Public.RawPublicKeyBytes, 0);
            var fromSpki = new AsymmetricKeyParameter(pair.Public.PublicKey);
            string url = "";
            CpTumar.ConvertProfileToUrl(Demo.Pki("gost256.p12"), Demo.Password, "", ref url);
            var fromProfile = new AsymmetricKeyParameter(url, (int)CpTumar.AT_KEYEXCHANGE);

            Assert.False(fromCertificate.IsPrivate);
            Assert.Equal(10826, fromCertificate.Algid);
            Assert.Equal(10826, fromRaw.Algid);
            Assert.Equal(10826, fromSpki.Algid);
            Assert.Equal(pair.x509Certificate.CertificateStructure.SubjectPublicKeyInfo.GetEncoded(), pair.Public.PublicKey);
            Assert.True(fromProfile.IsPrivate);
            Assert.Equal(41045, fromProfile.Algid);
        }

        [Fact]
        public void OpeningFails_ForWrongPasswordMissingKeySpecAndUnknownProfile()
        {
            var wrongPassword = Assert.Throws<SystemException>(() => new AsymmetricCipherKeyPair(Demo.Pki("gost256.p12"), "wrong"));
            string url = "";
            CpTumar.ConvertProfileToUrl(Demo.Pki("gost512.p12"), Demo.Password, "", ref url);
            var missingSpec = Assert.Throws<SystemException>(() => new AsymmetricKeyParameter(url, 1));
            var noFile = Assert.Throws<SystemException>(() => new AsymmetricCipherKeyPair(Demo.Pki("nosuch.p12"), Demo.Password));

            Assert.Contains(unchecked((int)0x8010006B).ToString(), wrongPassword.Message);
            Assert.Contains("KEY_SPEC=1", missingSpec.Message);
            Assert.Contains(unchecked((int)0x80090016).ToString(), noFile.Message);
        }
    }
}
