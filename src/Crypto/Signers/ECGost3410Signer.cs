using Kz.BelvaTro.CPWrapper;

namespace Kz.BelvaTro.Crypto.Signers
{
    /// <summary>
    /// Signs a ready hash, or verifies a signature over it, with a key held by the provider.
    /// </summary>
    public class ECGost3410Signer : IDisposable
    {
        private IntPtr hProv = IntPtr.Zero;
        private IntPtr hKey = IntPtr.Zero;
        /// <summary>
        /// Release frees handles only when this object opened them through the URL overload.
        /// </summary>
        private bool ownsHandles;

        /// <summary>
        /// Opens the container at the profile URL and takes its signature key.
        /// </summary>
        public void Init(bool forSigning, string url)
        {
            // Handles from an earlier Init are released first, so calling Init again does not leak
            // them.
            Release();
            CpTumar.CPAcquireContext(out hProv, url, 0);
            // This is set before the key is fetched, so a failed CPGetUserKey still frees the
            // context on Dispose.
            ownsHandles = true;
            if (!CpTumar.CPGetUserKey(hProv, CpTumar.AT_SIGNATURE, out hKey))
            {
                throw new Exception("CPGetUserKey error - " + CpTumar.GetLastErrorCSP(hProv));
            }
        }

        /// <summary>
        /// Uses handles that the caller keeps and releases.
        /// </summary>
        public void Init(bool forSigning, IntPtr hProv, IntPtr hKey)
        {
            // Handles passed in stay owned by the caller and are never destroyed here.
            Release();
            this.hProv = hProv;
            this.hKey = hKey;
        }

        public byte[] GenerateSignature(byte[] hash, uint algId)
        {
            IntPtr hHash = CreateHash(hash, algId);
            try
            {
                uint len = 0;
                // The first call passes a null buffer and only learns the signature length. The
                // second call fills a buffer of that length.
                if (!CpTumar.CPSignHash(hProv, hHash, CpTumar.AT_SIGNATURE, null, 0, null, ref len))
                {
                    throw new Exception("CPSignHash error - " + CpTumar.GetLastErrorCSP(hProv));
                }
                byte[] signature = new byte[len];
                if (!CpTumar.CPSignHash(hProv, hHash, CpTumar.AT_SIGNATURE, null, 0, signature, ref len))
                {
                    throw new Exception("CPSignHash error - " + CpTumar.GetLastErrorCSP(hProv));
                }
                return signature;
            }
            finally
            {
                // The hash handle is destroyed whether signing succeeds or throws.
                CpTumar.CPDestroyHash(hProv, hHash);
            }
        }

        public bool VerifySignature(byte[] hash, byte[] signature, uint algId)
        {
            IntPtr hHash = CreateHash(hash, algId);
            try
            {
                return CpTumar.CPVerifySignature(hProv, hHash, signature, (uint)signature.Length, hKey, null, 0);
            }
            finally
            {
                CpTumar.CPDestroyHash(hProv, hHash);
            }
        }

        private IntPtr CreateHash(byte[] hash, uint algId)
        {
            if (!CpTumar.CPCreateHash(hProv, algId, 0, 0, out IntPtr hHash))
            {
                throw new Exception("CPCreateHash error - " + CpTumar.GetLastErrorCSP(hProv));
            }
            // The ready hash value is set directly, so its length must match the digest size for
            // algId.
            if (!CpTumar.CPSetHashParam(hProv, hHash, CpTumar.HP_HASHVAL, hash, 0))
            {
                // The error is read before CPDestroyHash, so that call cannot replace it.
                int error = CpTumar.GetLastErrorCSP(hProv);
                CpTumar.CPDestroyHash(hProv, hHash);
                throw new Exception("CPSetHashParam error - " + error);
            }
            return hHash;
        }

        private void Release()
        {
            if (ownsHandles)
            {
                if (hKey != IntPtr.Zero) CpTumar.CPDestroyKey(hProv, hKey);
                if (hProv != IntPtr.Zero) CpTumar.CPReleaseContext(hProv, 0);
            }
            // The fields are zeroed, so a second Release from Dispose and then the finalizer does
            // nothing.
            hProv = hKey = IntPtr.Zero;
            ownsHandles = false;
        }

        public void Dispose()
        {
            Release();
            // Once disposed, the finalizer has nothing left to free.
            GC.SuppressFinalize(this);
        }

        ~ECGost3410Signer()
        {
            Release();
        }
    }
}
