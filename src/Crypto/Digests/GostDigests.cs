using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;

namespace Kz.BelvaTro.Crypto.Digests
{
    /// <summary>
    /// GOST 34.11-2015 (Streebog) with a 32 or 64 byte result.
    /// </summary>
    public class STRIBOGDigest : IDigest, IDisposable
    {
        private readonly IDigest digest;

        /// <summary>
        /// Only 32 and 64 are accepted, and any other size throws here. The size is in bytes, so 32
        /// means a 256-bit result.
        /// </summary>
        public STRIBOGDigest(int size)
        {
            switch (size)
            {
                case 32: digest = new Gost3411_2012_256Digest(); break;
                case 64: digest = new Gost3411_2012_512Digest(); break;
                default: throw new ArgumentException("Streebog digest size must be 32 or 64", nameof(size));
            }
        }

        public string AlgorithmName => digest.AlgorithmName;
        public int GetDigestSize() => digest.GetDigestSize();
        public int GetByteLength() => digest.GetByteLength();
        public void Update(byte input) => digest.Update(input);
        public void BlockUpdate(byte[] input, int inOff, int inLen) => digest.BlockUpdate(input, inOff, inLen);
        public void BlockUpdate(ReadOnlySpan<byte> input) => digest.BlockUpdate(input);
        public int DoFinal(byte[] output, int outOff) => digest.DoFinal(output, outOff);
        public int DoFinal(Span<byte> output) => digest.DoFinal(output);
        public void Reset() => digest.Reset();
        /// <summary>
        /// Dispose only resets the state, so the object stays usable afterwards.
        /// </summary>
        public void Dispose() => digest.Reset();
    }

    /// <summary>
    /// GOST 34.311-95 hash.
    /// </summary>
    public class Gost3411Digest : Org.BouncyCastle.Crypto.Digests.Gost3411Digest, IDisposable
    {
        public void Dispose() => Reset();
    }
}
