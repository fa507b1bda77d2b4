/*
 * Opens a private key in the provider from a profile container, a key blob, a certificate's
 * key-provider info or handles handed in, and gathers its public key, certificates, serial number
 * and URL into one disposable pair. Each constructor that reaches an open key handle calls
 * GetProfileProperties, which reads those values from the key and copies the handles into the
 * private parameter. The pair and its private parameter then hold the same hProv and hKey values,
 * so FreeKeyPair releases them once and zeroes each copy. Dispose and the finalizer both go
 * through a once-only flag into FreeKeyPair.
 */
using System;
using Kz.BelvaTro.CPWrapper;
using Org.BouncyCastle.X509;

namespace Kz.BelvaTro.Crypto
{
	/// <summary>
	/// This class is used to hold a pair of asymmetric parameters that should
	/// be linked logically.
	/// </summary>
	public class AsymmetricCipherKeyPair : IDisposable
	{
		/// <summary>
		/// Public side of the pair. Its handles stay zero, except when the certificate constructor
		/// imports a certificate's public key, which opens its own context.
		/// </summary>
		internal AsymmetricKeyParameter publicParameter;
		/// <summary>
		/// Receives the same hProv and hKey values as the pair, so both refer to one key, and
		/// FreeKeyPair relies on that to release them once. Stays null when the certificate
		/// constructor opens no private key.
		/// </summary>
		internal AsymmetricKeyParameter privateParameter;
		/// <summary>
		/// Kept only to be passed with Profile to ConvertProfileToUrlSn. It stays null for the
		/// handle-only and certificate constructors.
		/// </summary>
		string Password;
		/// <summary>
		/// Set by GetProfileProperties from the profile, password and key serial number, and copied
		/// to the private parameter.
		/// </summary>
		internal string url;
		/// <summary>
		/// 0 until the first Dispose or finalizer call flips it to 1.
		/// </summary>
		private int _disposed = 0;

		/// <summary>
		/// The code uses 2 for signature keys and 1 for exchange keys. Constructors set it first,
		/// and GetProfileProperties overwrites it for the algorithm ids it lists.
		/// </summary>
		public int keySpec { get; internal set; }
		public byte[] user_certificate { get; internal set; }

		public X509Certificate x509Certificate { get; internal set; }

		public byte[] CaCertificate { get; internal set; }

		public X509Certificate CA_X509Certificate { get; internal set; }

		public byte[] SerialNumber { get; internal set; }
		public int AlgID { get; internal set; }
		public string Profile { get; internal set; }
		/// <summary>
		/// The pair's own handles, zero until a context is acquired and released by FreeKeyPair.
		/// </summary>
		internal IntPtr hProv = IntPtr.Zero;
		internal IntPtr hKey = IntPtr.Zero;

		/// <summary>
		/// Takes handles the caller has already opened, which the pair then owns and releases in
		/// FreeKeyPair. Profile and Password stay null, and keySpec is set only by the algorithm
		/// switch.
		/// </summary>
		internal AsymmetricCipherKeyPair(IntPtr hProvGen, IntPtr hKeyGen)
		{
			hProv = hProvGen;
			hKey = hKeyGen;

			privateParameter = new AsymmetricKeyParameter(true);
			privateParameter.hKey = hKeyGen;
			privateParameter.hProv = hProvGen;

			publicParameter = new AsymmetricKeyParameter(false);
			this.GetProfileProperties();
		}
		/// <summary>
		/// Keeps the profile name and password of the container that the handles were opened from,
		/// which GetProfileProperties later passes to ConvertProfileToUrlSn.
		/// </summary>
		internal AsymmetricCipherKeyPair(IntPtr hProvGen, IntPtr hKeyGen, string profile_name, string password)
		{
			hProv = hProvGen;
			hKey = hKeyGen;
			Profile = profile_name;
			Password = password;

			privateParameter = new AsymmetricKeyParameter(true);
			privateParameter.hKey = hKeyGen;
			privateParameter.hProv = hProvGen;

			publicParameter = new AsymmetricKeyParameter(false);
			this.GetProfileProperties();
		}
		/// <summary>
		/// Keeps the profile and password, which GetProfileProperties passes on to build the key's
		/// URL.
		/// </summary>
		public AsymmetricCipherKeyPair(string profile, string password)
		{
			hProv = IntPtr.Zero;
			hKey = IntPtr.Zero;
			Profile = profile;
			Password = password;

			publicParameter = new AsymmetricKeyParameter(false);
			privateParameter = new AsymmetricKeyParameter(true);

				// ConvertProfileToUrl fills this from profile and password, and CPAcquireContext
				// then opens the container it names.
				string profileUrl = "";
			try
			{
				CpTumar.ConvertProfileToUrl(profile, password, "", ref profileUrl);

				CpTumar.CPAcquireContext(out hProv, profileUrl, 0);

				// Looks for a signature key first and falls back to the exchange key. If neither
				// exists, the catch below frees the context already acquired.
				if (!CpTumar.CPGetUserKey(hProv, CpTumar.AT_SIGNATURE, out hKey))
				{
					if (!CpTumar.CPGetUserKey(hProv, CpTumar.AT_KEYEXCHANGE, out hKey))
					{
						throw new Exception("CPGetUserKey error - " + CpTumar.GetLastErrorCSP(hProv));
					}
					keySpec = 1;
				}
				else
				{
					keySpec = 2;
				}
				this.GetProfileProperties();
			}
			catch (Exception ex)
			{
				// GetProfileProperties may already have called FreeKeyPair before rethrowing, so
				// this second call finds zeroed handles and releases nothing. Only the original
				// error's message is kept.
				this.FreeKeyPair();
				throw new SystemException(ex.Message);
			}
		}

		/// <summary>
		/// Without a private key, only the public side is built, by importing the certificate's
		/// public key, and Private stays null. With one, the certificate's key-provider property
		/// gives the container name and keySpec. The container is opened directly by that name, the
		/// key is fetched with that keySpec, and Password stays null.
		/// </summary>
		public AsymmetricCipherKeyPair(System.Security.Cryptography.X509Certificates.X509Certificate2 cert)
		{
			IntPtr ptr = IntPtr.Zero;
			uint dwCb = 0;

			try
			{
				if (!cert.HasPrivateKey)
				{
					publicParameter = new AsymmetricKeyParameter(cert.GetPublicKey());
				}
				else
				{
					// The first call, with a null buffer, only reports the property size in dwCb.
					// If it fails, neither parameter is created and no error is raised.
					if (CpTumar.CertGetCertificateContextProperty(cert.Handle, CpTumar.CERT_KEY_PROV_INFO_PROP_ID, IntPtr.Zero, ref dwCb))
					{
						ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal((int)dwCb);

						if (!CpTumar.CertGetCertificateContextProperty(
							cert.Handle,
							CpTumar.CERT_KEY_PROV_INFO_PROP_ID,
							ptr, ref dwCb))
						{
							throw new Exception("CPGetUserKey error - " + System.Runtime.InteropServices.Marshal.GetLastWin32Error().ToString());
						}
						var provInfo = new CpTumar.CryptKeyProvInfo();
						// Fills the existing provInfo object from the unmanaged buffer.
						System.Runtime.InteropServices.Marshal.PtrToStructure(ptr, provInfo);
						keySpec = (int)provInfo.dwKeySpec;
						Profile = provInfo.pwszContainerName;
						CpTumar.CPAcquireContext(out hProv, provInfo.pwszContainerName, 0);

						if (!CpTumar.CPGetUserKey(hProv, (uint)keySpec, out hKey))
						{
							throw new Exception("CPGetUserKey error - " + CpTumar.GetLastErrorCSP(hProv));
						}
						publicParameter = new AsymmetricKeyParameter(false);
						privateParameter = new AsymmetricKeyParameter(true);
						this.GetProfileProperties();
					}
				}
			}
			catch (Exception ex)
			{
				this.FreeKeyPair();
				throw new SystemException(ex.Message);
			}
			finally
			{
				// Frees the property buffer on success and on failure alike. The key handles are
				// freed separately by FreeKeyPair in the catch.
				if (ptr != IntPtr.Zero)
					System.Runtime.InteropServices.Marshal.FreeHGlobal(ptr);
			}
		}
		/// <summary>
		/// isPFX picks the format flag passed to NewProfileFromBlob, which creates a profile and
		/// returns its name. From there the steps match the profile constructor.
		/// </summary>
		internal AsymmetricCipherKeyPair(byte[] blob, bool isPFX, string password)
		{
			string profileName = "";
			if (isPFX)
			{
				CpTumar.NewProfileFromBlob(blob, 1, password, ref profileName);
			}
			else
			{
				CpTumar.NewProfileFromBlob(blob, 0, password, ref profileName);
			}

			hProv = IntPtr.Zero;
			hKey = IntPtr.Zero;
			Profile = profileName;
			Password = password;

			publicParameter = new AsymmetricKeyParameter(false);
			privateParameter = new AsymmetricKeyParameter(true);
			string profileUrl = "";
			CpTumar.ConvertProfileToUrl(profileName, password, "", ref profileUrl);
			try
			{

				CpTumar.CPAcquireContext(out hProv, profileUrl, 0);

				if (!CpTumar.CPGetUserKey(hProv, CpTumar.AT_SIGNATURE, out hKey))
				{
					if (!CpTumar.CPGetUserKey(hProv, CpTumar.AT_KEYEXCHANGE, out hKey))
					{
						throw new Exception("CPGetUserKey error - " + CpTumar.GetLastErrorCSP(hProv));
					}
					keySpec = 1;
				}
				else
				{
					keySpec = 2;
				}
				this.GetProfileProperties();
			}
			catch (Exception ex)
			{
				this.FreeKeyPair();
				// Errors caught here surface as a plain Exception carrying only the message,
				// rather than the SystemException the other constructors throw.
				throw new Exception(ex.Message);
			}
		}
		/// <summary>
		/// Reads the key's algorithm id, public key, optional user and CA certificates and serial
		/// number in that order, then builds url. The algorithm id comes first because it decides
		/// keySpec and how the public key is read. The serial number must come before the URL,
		/// which is built from it. Any failure frees all handles and throws SystemException with
		/// the original message.
		/// </summary>
		private void GetProfileProperties()
		{
			uint dwCb = 0;
			int algId = 0;
			var parser = new X509CertificateParser();
			try
			{
				privateParameter.hKey = hKey;
				privateParameter.hProv = hProv;

				// KP_ALGID is read into an int, so the buffer size passed in is four bytes.
				dwCb = sizeof(int);

				if (!CpTumar.CPGetKeyParam(hProv, hKey, CpTumar.KP_ALGID, ref algId, ref dwCb, 0))
				{
					throw new Exception("CPGetKeyParam error(Algid) - " + CpTumar.GetLastErrorCSP(hProv));
				}
				privateParameter.Algid = algId;
                AlgID = algId;
                // Ids whose names end in Signature set 2 and those ending in Exchange set 1. Ids
                // not listed leave keySpec as the constructor set it.
                switch (AlgID)
				{
					case CpTumar.ECGostSignature:
						{
							keySpec = 2;
							break;
						}
					case CpTumar.ECGostExchange:
						{
							keySpec = 1;
							break;
						}
					case CpTumar.RSA1024Exchange:
						{
							keySpec = 1;
							break;
						}
					case CpTumar.RSA1024Signature:
						{
							keySpec = 2;
							break;
						}
					case CpTumar.RSA1536Exchange:
						{
							keySpec = 1;
							break;
						}
					case CpTumar.RSA1536Signature:
						{
							keySpec = 2;
							break;
						}
					case CpTumar.RSA2048Signature:
						{
							keySpec = 2;
							break;
						}
					case CpTumar.RSA2048Exchange:
						{
							keySpec = 1;
							break;
						}
					case CpTumar.ECGostSign2015_512:
						{
							keySpec = 2;
							break;
						}
					case 41045:
						{
							keySpec = 1;
							break;
						}
					case 10826:
						{
							keySpec = 2;
							break;
						}
					case CpTumar.ECGostExchange2015_512:
						{
							keySpec = 1;
							break;
						}
				}
				// For these ids PublicKey holds the exported PUBLICKEYBLOB and RawPublicKeyBytes
				// holds KP_Y. For all other ids PublicKey holds KP_Y and
				// RawPublicKeyBytes stays null. If the export size query fails, both stay null and
				// no error is raised.
				if (algId == CpTumar.ECGostSignature || algId == CpTumar.ECGostSign2015_512 ||
					 algId == 10826 || algId == CpTumar.RSA1536Signature ||
					 algId == 41045 || algId == CpTumar.ECGostExchange2015_512)
				{
					if (CpTumar.CPExportKey(hProv, hKey, IntPtr.Zero, CpTumar.PUBLICKEYBLOB, 0, null, ref dwCb))
					{
						publicParameter.PublicKey = new byte[dwCb];
						if (!CpTumar.CPExportKey(hProv, hKey, IntPtr.Zero, CpTumar.PUBLICKEYBLOB, 0, publicParameter.PublicKey, ref dwCb))
						{
							throw new Exception("CPGetKeyParam error(gost pub_key) - " + CpTumar.GetLastErrorCSP(hProv));
						}
						publicParameter.Algid = algId;
						// dwCb still holds the blob size here, and the null-buffer query resets it
						// to the KP_Y size before the array is allocated.
						if (!CpTumar.CPGetKeyParam(hProv, hKey, CpTumar.KP_Y, null, ref dwCb, 0))
						{
							throw new Exception("CPGetKeyParam error(raw gost key) - " + CpTumar.GetLastErrorCSP(hProv));
						}
						publicParameter.RawPublicKeyBytes = new byte[dwCb];
						if (!CpTumar.CPGetKeyParam(hProv, hKey, CpTumar.KP_Y, publicParameter.RawPublicKeyBytes, ref dwCb, 0))
						{
							throw new Exception("CPGetKeyParam error(raw gost key) - " + CpTumar.GetLastErrorCSP(hProv));
						}
					}
				}
				else
				{
					// Same two-step read: the null-buffer call sets dwCb, which sizes the array
					// the second call fills.
					if (!CpTumar.CPGetKeyParam(hProv, hKey, CpTumar.KP_Y, null, ref dwCb, 0))
					{
						throw new Exception("CPGetKeyParam error(rsa PublicKey) - " + CpTumar.GetLastErrorCSP(hProv));
					}
					publicParameter.PublicKey = new byte[dwCb];
					if (!CpTumar.CPGetKeyParam(hProv, hKey, CpTumar.KP_Y, publicParameter.PublicKey, ref dwCb, 0))
					{
						throw new Exception("CPGetKeyParam error(rsa PublicKey) - " + CpTumar.GetLastErrorCSP(hProv));
					}
					publicParameter.Algid = algId;
				}

				// Certificates are optional. When the size query fails, the bytes and parsed
				// certificate stay null, but a failed read after a successful query throws.
				if (CpTumar.CPGetKeyParam(hProv, hKey, CpTumar.KP_CERTIFICATE, null, ref dwCb, 0))
				{
					user_certificate = new byte[dwCb];
					if (!CpTumar.CPGetKeyParam(hProv, hKey, CpTumar.KP_CERTIFICATE, user_certificate, ref dwCb, 0))
					{
						throw new Exception("CPGetKeyParam error(user_cert) - " + CpTumar.GetLastErrorCSP(hProv));
					}
					x509Certificate = parser.ReadCertificate(user_certificate);
				}

				if (CpTumar.CPGetKeyParam(hProv, hKey, CpTumar.KP_CERTIFICATE_CA, null, ref dwCb, 0))
				{
					this.CaCertificate = new byte[dwCb];
					if (!CpTumar.CPGetKeyParam(hProv, hKey, CpTumar.KP_CERTIFICATE_CA, CaCertificate, ref dwCb, 0))
					{
						throw new Exception("CPGetKeyParam error(ca_cert) - " + CpTumar.GetLastErrorCSP(hProv));
					}
					CA_X509Certificate = parser.ReadCertificate(CaCertificate);
				}

				// Unlike the certificates, the serial number is required, since the URL below is
				// built from it.
				if (!CpTumar.CPGetKeyParam(hProv, hKey, CpTumar.KP_KEY_SN, null, ref dwCb, 0))
				{
					throw new Exception("CPGetKeyParam error(sn) - " + CpTumar.GetLastErrorCSP(hProv));
				}
				SerialNumber = new byte[dwCb];
				if (!CpTumar.CPGetKeyParam(hProv, hKey, CpTumar.KP_KEY_SN, SerialNumber, ref dwCb, 0))
				{
					throw new Exception("CPGetKeyParam error(sn) - " + CpTumar.GetLastErrorCSP(hProv));
				}

                // Profile and Password are the ones the constructor opened the key with.
                CpTumar.ConvertProfileToUrlSn(Profile, Password, SerialNumber, ref url);
				// The private parameter gets the same URL.
				privateParameter.url = url;
            }
            catch (Exception ex)
			{
				// Frees the handles before rethrowing. A constructor's catch that calls
				// FreeKeyPair again finds only zeroed handles.
				this.FreeKeyPair();
				throw new SystemException(ex.Message);
			}
		}

		/// <summary>
		/// The public key parameter.
		/// </summary>
		public AsymmetricKeyParameter Public
		{
			get { return publicParameter; }
		}

		/// <summary>
		/// The private key parameter.
		/// </summary>
		public AsymmetricKeyParameter Private
		{
			get { return privateParameter; }
		}

		~AsymmetricCipherKeyPair()
		{
			// Reaches FreeKeyPair through the same once-only flag if Dispose was never called.
			Dispose(false);
		}

		protected virtual void Dispose(bool disposing)
		{
			// Atomically swaps 0 for 1, so only the first of Dispose and the finalizer frees
			// handles, even if they race. The disposing flag does not change what is released.
			if (System.Threading.Interlocked.CompareExchange(ref _disposed, 1, 0) == 1)
				return;

			this.FreeKeyPair();
		}
		public void Dispose()
		{
			Dispose(true);
			// The handles are already released, so the finalizer would have nothing left to do.
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Releases the pair's own key and context first, then the handles held by each parameter.
		/// A handle is passed on only when it is non-zero, and is zeroed once released, so a
		/// handle that the pair shares with its private parameter is released once, and a second
		/// call releases nothing.
		/// </summary>
		internal void FreeKeyPair()
		{
			// A private parameter that was disposed or finalized first has released the handles it
			// shares with the pair already.
			if (privateParameter != null && privateParameter._disposed == 1)
			{
				hKey = IntPtr.Zero;
				hProv = IntPtr.Zero;
			}
			if (privateParameter != null && privateParameter.hKey == hKey)
			{
				privateParameter.hKey = IntPtr.Zero;
			}
			if (privateParameter != null && privateParameter.hProv == hProv)
			{
				privateParameter.hProv = IntPtr.Zero;
			}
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

			// Reached only for handles the private parameter holds apart from the pair's, because
			// shared ones were zeroed above. For example, after the handle constructor both hold
			// the same hKey, so it is destroyed once at the pair's check and skipped here.
			if (privateParameter != null && privateParameter.hKey != IntPtr.Zero)
			{
				CpTumar.CPDestroyKey(privateParameter.hProv, privateParameter.hKey);
				privateParameter.hKey = IntPtr.Zero;
			}

			if (publicParameter != null && publicParameter.hKey != IntPtr.Zero)
			{
				CpTumar.CPDestroyKey(publicParameter.hProv, publicParameter.hKey);
				publicParameter.hKey = IntPtr.Zero;
			}

			// Each parameter's key is destroyed above before its context is released here.
			if (privateParameter != null && privateParameter.hProv != IntPtr.Zero)
			{
				CpTumar.CPReleaseContext(privateParameter.hProv, 0);
				privateParameter.hProv = IntPtr.Zero;
			}

			if (publicParameter != null && publicParameter.hProv != IntPtr.Zero)
			{
				CpTumar.CPReleaseContext(publicParameter.hProv, 0);
				publicParameter.hProv = IntPtr.Zero;
			}
		}

	}
}
