using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.CryptoPro;

namespace Kz.BelvaTro.Asn1.Gamma
{
    /// <summary>
    /// Object identifiers of the encrypted envelope format.
    /// </summary>
    public static class GammaObjectIdentifiers
    {
        /// <summary>
        /// GOST 28147-89 content encryption (id-Gost28147-89, 1.2.643.2.2.21).
        /// </summary>
        public static readonly DerObjectIdentifier GostR28147Cbc = CryptoProObjectIdentifiers.GostR28147Gcfb;
    }
}
