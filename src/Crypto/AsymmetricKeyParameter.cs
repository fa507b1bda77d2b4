/*
 * Wraps one provider key handle and its context, together with public key bytes and the provider's
 * algorithm id. Public keys are imported into a context opened with CRYPT_VERIFYCONTEXT and no
 * container name. The profile constructor opens a named container instead, and
 * AsymmetricCipherKeyPair fills in the handles of the parameters it builds. Dispose and the
 * finalizer release the handles once through _disposed, which the pair also reads to learn that
 * shared handles are gone.
 */
using System;
using Kz.BelvaTro.CPWrapper;
using Org.BouncyCastle.Crypto;

namespace Kz.BelvaTro.Crypto
{
	public class AsymmetricKeyParameter : ICipherParameters, IDisposable
	{
		private readonly bool privateKey;
		/// <summary>
		/// Holds the bytes given to an import constructor or the exported blob from the profile
		/// constructor. A pair's public side fills it in GetProfileProperties.
		/// </summary>
		public byte[] PublicKey;
		public int Algid;
		public byte[] RawPublicKeyBytes;
		internal int _disposed = 0;
		/// <summary>
		/// Set by AsymmetricCipherKeyPair from the key's profile, password and serial number.
		/// </summary>
		internal string url;
		/// <summary>
		/// Returns true if this is a private key.
		/// </summary>
		/// <returns>false is this is a public key, true otherwise.</returns>
		public bool IsPrivate
        {
			get { return privateKey; }
		}
		public int GetAlgId
		{
			get { return Algid; }
		}

        /// <summary>
        /// Owned by this object when its own constructors set them. A pair's private parameter
        /// holds the pair's values instead.
        /// </summary>
        internal IntPtr hKey = IntPtr.Zero;
		internal IntPtr hProv = IntPtr.Zero;
		internal AsymmetricKeyParameter(bool privateKey)
		{
			this.privateKey = privateKey;
		}
		/// <summary>
		/// Import key method. GOST3410-2012-512/RSA{512, 1024, 2048, 4096}/DH-EL{512, 1024, 2048}
		/// </summary>
		/// <param name="pubKey">Public key as ASN1 byte array</param>
		public AsymmetricKeyParameter(byte[] pubKey)
		{
			privateKey = false;
			uint dwCb;
			int dw = 0;
			try
			{
				// Copies the input, so later changes to the caller's array do not reach PublicKey.
				PublicKey = new byte[pubKey.Length];
				Array.Copy(pubKey, PublicKey, pubKey.Length);
				CpTumar.CPAcquireContext(out hProv, null, (uint)CpTumar.CProv.CRYPT_VERIFYCONTEXT);
				if (!CpTumar.CPImportKey(hProv, PublicKey, (uint)pubKey.Length, IntPtr.Zero, 0, out hKey))
				{
					throw new Exception("CPImportKey error - " + CpTumar.GetLastErrorCSP(hProv));
				}
				dwCb = sizeof(int);
				// Algid is read back from the imported key, not parsed from the bytes.
				if (!CpTumar.CPGetKeyParam(hProv, hKey, CpTumar.KP_ALGID, ref dw, ref dwCb, 0))
				{
					throw new Exception("CPGetKeyParam error - " + CpTumar.GetLastErrorCSP(hProv));
				}
				Algid = dw;
			}
			catch (Exception ex)
			{
				throw new SystemException(ex.Message);
			}
		}
		/// <summary>
		/// Import key method. Raw GOST key
		/// </summary>
		/// <param name="input">RAW public key as byte array</param>
		/// <param name="reserved">Not used</param>
		public AsymmetricKeyParameter(byte[] input, int reserved)
		{
			privateKey = false;
			uint dwCb;
			int dw = 0;
			try
			{
				PublicKey = new byte[input.Length];
				Array.Copy(input, PublicKey, input.Length);
				CpTumar.CPAcquireContext(out hProv, null, (uint)CpTumar.CProv.CRYPT_VERIFYCONTEXT);
				// Differs from the other import constructor only in the flags passed to
				// CPImportKey.
				if (!CpTumar.CPImportKey(hProv, PublicKey, (uint)input.Length, IntPtr.Zero, 69u, out hKey))
				{
					throw new Exception("CPImportKey error - " + CpTumar.GetLastErrorCSP(hProv));
				}
				dwCb = sizeof(int);
				if (!CpTumar.CPGetKeyParam(hProv, hKey, CpTumar.KP_ALGID, ref dw, ref dwCb, 0))
				{
					throw new Exception("CPGetKeyParam error - " + CpTumar.GetLastErrorCSP(hProv));
				}
				Algid = dw;
			}
			catch (Exception ex)
			{
				throw new SystemException(ex.Message);
			}
		}

		/// <summary>
		/// Get public key as ASN1 byte array
		/// </summary>
		public AsymmetricKeyParameter(string profile, int keySpec)
		{
			uint dwCb = 0;
			privateKey = true;
			int dw = 0;
			try
			{
				// Opens the container named profile and its key of the given keySpec. PublicKey
				// gets the exported blob, or stays null without an error when the size query
				// fails.
				CpTumar.CPAcquireContext(out hProv, profile, 0);

				if (!CpTumar.CPGetUserKey(hProv, (uint)keySpec, out hKey))
				{
					throw new Exception("CPGetUserKey KEY_SPEC=" + keySpec + " error - " + CpTumar.GetLastErrorCSP(hProv));
				}

				if (CpTumar.CPExportKey(hProv, hKey, IntPtr.Zero, CpTumar.PUBLICKEYBLOB, 0, null, ref dwCb))
				{
					PublicKey = new byte[dwCb];
					if (!CpTumar.CPExportKey(hProv, hKey, IntPtr.Zero, CpTumar.PUBLICKEYBLOB, 0, PublicKey, ref dwCb))
					{
						throw new Exception("CPGetKeyParam error - " + CpTumar.GetLastErrorCSP(hProv));
					}
				}

				dwCb = sizeof(int);

				if (!CpTumar.CPGetKeyParam(hProv, hKey, CpTumar.KP_ALGID, ref dw, ref dwCb, 0))
				{
					throw new Exception("CPGetKeyParam error - " + CpTumar.GetLastErrorCSP(hProv));
				}
				Algid = dw;
			}
			catch (Exception ex)
			{
				throw new SystemException(ex.Message);
			}
		}

		protected virtual void Dispose(bool disposing)
		{
			if (System.Threading.Interlocked.CompareExchange(ref _disposed, 1, 0) == 1)
				return;

			// Destroys the key before releasing the context it belongs to. The disposing flag does
			// not change what is released.
			if (hKey != IntPtr.Zero)
			{
				CpTumar.CPDestroyKey(hProv, hKey);
				hKey = IntPtr.Zero;
			}

			if (hProv != IntPtr.Zero)
			{
				CpTumar.CPReleaseContext(hProv, 0);
				hProv = IntPtr.Zero;
			}
		}
		/// <summary>
		/// Imports a BouncyCastle public key, such as a certificate's, into the provider.
		/// </summary>
		public static implicit operator AsymmetricKeyParameter(Org.BouncyCastle.Crypto.AsymmetricKeyParameter key)
		{
			// Each conversion opens a new context and imported key, which the result owns and must
			// dispose.
			return new AsymmetricKeyParameter(key.PublicKey);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		~AsymmetricKeyParameter()
		{
			Dispose(false);
		}
	}
}
