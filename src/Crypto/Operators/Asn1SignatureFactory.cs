using Kz.BelvaTro.CPWrapper;
using Kz.BelvaTro.Crypto.Signers;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.IO;
using Org.BouncyCastle.Security;

namespace Kz.BelvaTro.Crypto.Operators
{
    /// <summary>
    /// Signature factory over a provider key: the calculator hashes the data with the
    /// algorithm's digest and the provider signs that hash.
    /// </summary>
    public class Asn1SignatureFactory : ISignatureFactory
    {
        /// <summary>
        /// Name, signature OID, digest OID and provider hash id of each supported algorithm.
        /// </summary>
        internal static readonly (string Name, string SignatureOid, string DigestOid, uint HashAlgId)[] Algorithms =
        {
            ("GOST3411WITHECGOST3410", "1.2.643.2.2.3", "1.2.643.2.2.9", CpTumar.CALG_TGR3411),
            ("GOST3411-2012-256WITHECGOST3410-2012-256", "1.2.643.7.1.1.3.2", "1.2.643.7.1.1.2.2", CpTumar.CALG_TSTRIBOG32),
            ("GOST3411-2012-512WITHECGOST3410-2012-512", "1.2.643.7.1.1.3.3", "1.2.643.7.1.1.2.3", CpTumar.CALG_TSTRIBOG64),
            ("SHA1WITHRSA", "1.2.840.113549.1.1.5", "1.3.14.3.2.26", CpTumar.CALG_SHA_160),
            ("SHA256WITHRSA", "1.2.840.113549.1.1.11", "2.16.840.1.101.3.4.2.1", 0x800C),
        };

        private readonly AlgorithmIdentifier algorithmId;
        private readonly string digestOid;
        private readonly uint hashAlgId;
        private readonly AsymmetricKeyParameter privateKey;

        /// <param name="algorithm">Signature algorithm name or OID</param>
        /// <param name="privateKey">Private key opened from a container</param>
        public Asn1SignatureFactory(string algorithm, AsymmetricKeyParameter privateKey)
        {
            // A name matches case-insensitively and an OID matches exactly. The first entry that
            // matches wins.
            var entry = Algorithms.FirstOrDefault(a =>
                string.Equals(a.Name, algorithm, StringComparison.OrdinalIgnoreCase) || a.SignatureOid == algorithm);
            // When nothing matches, FirstOrDefault returns the default tuple, whose Name is null.
            if (entry.Name == null)
                throw new ArgumentException("Unknown signature algorithm: " + algorithm, nameof(algorithm));
            // A public key is rejected here rather than when signing.
            if (privateKey == null || !privateKey.IsPrivate)
                throw new ArgumentException("Private key required", nameof(privateKey));

            var oid = new DerObjectIdentifier(entry.SignatureOid);
            // RSA identifiers carry an explicit NULL parameter, while GOST identifiers carry no
            // parameters.
            algorithmId = entry.Name.EndsWith("RSA") ? new AlgorithmIdentifier(oid, DerNull.Instance) : new AlgorithmIdentifier(oid);
            digestOid = entry.DigestOid;
            hashAlgId = entry.HashAlgId;
            this.privateKey = privateKey;
        }

        public object AlgorithmDetails => algorithmId;

        public IStreamCalculator<IBlockResult> CreateCalculator()
        {
            // Each calculator gets its own digest, so calculators from one factory do not share
            // state.
            return new SignatureCalculator(DigestUtilities.GetDigest(digestOid), this);
        }

        private sealed class SignatureCalculator : IStreamCalculator<IBlockResult>
        {
            private readonly IDigest digest;
            private readonly Asn1SignatureFactory factory;

            internal SignatureCalculator(IDigest digest, Asn1SignatureFactory factory)
            {
                this.digest = digest;
                this.factory = factory;
                Stream = new DigestSink(digest);
            }

            public Stream Stream { get; }

            public IBlockResult GetResult()
            {
                // DoFinal resets the digest, so a second GetResult call would sign the hash of
                // empty input.
                byte[] hash = DigestUtilities.DoFinal(digest);
                // The signer borrows the key's handles through the handle overload, so disposing
                // it leaves them open.
                using var signer = new ECGost3410Signer();
                signer.Init(true, factory.privateKey.hProv, factory.privateKey.hKey);
                // Only the finished hash goes to the provider. hashAlgId tells the provider which
                // hash algorithm produced it.
                return new SimpleBlockResult(signer.GenerateSignature(hash, factory.hashAlgId));
            }
        }
    }
}
