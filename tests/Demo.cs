using System.Runtime.InteropServices;
using Org.BouncyCastle.X509;
using Xunit;

// The SDK keeps static state (XmlSigned's last error).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    /// <summary>
    /// The demo PKI of stubs/pki, copied beside the tests.
    /// </summary>
    internal static class Demo
    {
        public const string Password = "demo-pass";

        public static string Pki(string file) => Path.Combine(AppContext.BaseDirectory, "pki", file);

        public static X509Certificate Cert(string file) => new X509CertificateParser().ReadCertificate(File.ReadAllBytes(Pki(file)));

        public static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "security-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static readonly Lazy<TsaOcsp.TsaOcspServer> server = new(() => new TsaOcsp.TsaOcspServer(Path.Combine(AppContext.BaseDirectory, "pki"), Password));

        /// <summary>
        /// The TSA and OCSP stand-in, started on a free loopback port at first use.
        /// </summary>
        public static TsaOcsp.TsaOcspServer Server => server.Value;

        public static byte[] Post(string url, byte[] body)
        {
            using var client = new HttpClient();
            var response = client.PostAsync(url, new ByteArrayContent(body)).Result;
            response.EnsureSuccessStatusCode();
            return response.Content.ReadAsByteArrayAsync().Result;
        }

        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        /// <summary>
        /// Points the provider's certificate store setting at the demo containers.
        /// </summary>
        public static void UseDemoStore() => setenv("CPTUMAR_STORE", "file://" + Path.Combine(AppContext.BaseDirectory, "pki") + "?pass=" + Password, 1);
    }
}
