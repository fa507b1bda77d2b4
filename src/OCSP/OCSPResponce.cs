/*
 * Wraps a signed OCSP response and checks it through the CpTumar provider as soon as an instance
 * is built. Each constructor funnels its bytes into VerifyOCSPResponce, which opens a provider
 * context and imports the response as a key handle. It reads the response type, and for type 1
 * also the revocation time and reason, into private fields. It then pulls out the signer
 * certificate and verifies the response signature with it. Any provider failure throws
 * Win32Exception out of the constructor, so an instance that exists has passed verification and
 * holds a signer certificate.
 */
using System;
using System.ComponentModel;
using System.Text;

using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Kz.BelvaTro.CPWrapper;

namespace Kz.BelvaTro.OCSP
{
    /// <summary>
    /// Класс-обертка для OCSP-ответа
    /// </summary>
    public class OCSPResponce
    {
        /// <summary>
        /// Parameter ids passed to CPGetKeyParam, the flag passed to CPVerifySignature, and the
        /// context flag used when no profile name is given.
        /// </summary>
        private const uint CRYPT_VERIFYCONTEXT = 0xF0000000;
        private const uint KP_OCSP_TYPE = 123;
        private const uint KP_OCSP_REFRESH_TIME = 124;
        private const uint KP_OCSP_REVOKE_REASON = 125;
        private const uint KP_OCSP_SIGNER_CERT = 26;
        private const uint OCSP_RESPONSE_FLAG = 0x10000000;

        /// <summary>
        /// Defaults stay in place unless the response type is 1: revoke_reason stays 0 and
        /// refr_time stays empty.
        /// </summary>
        private Int32 status = 0;
        private Int32 revoke_reason = 0;
        private string refr_time = "";
        private byte[] signer_cert = null;
        /// <summary>
        /// Результат верификации ответа
        /// </summary>
        public bool verify = false;

        /// <summary>
        /// Класс-обертка над OCSP-ответом.
        /// проверяет подпись, возвращает рез-ты проверки и атрибуты такие как серт. принадлежащий подписанту, код причины и причину и т.д
        /// </summary>
        /// <param name="profile">Профиль криптопровайдера для инициализации</param>
        /// <param name="responce">Подписанный пакет ответа</param>
        public OCSPResponce(string profile, byte[] responce)
        {
            verify = VerifyOCSPResponce(profile, responce);
        }

        public OCSPResponce(byte[] responce)
        {
            // An empty profile makes VerifyOCSPResponce acquire a context with CRYPT_VERIFYCONTEXT
            // instead of a named one.
            verify = VerifyOCSPResponce("", responce);
        }

        public OCSPResponce(object responce)
        {
            if (responce is Org.BouncyCastle.Asn1.Cms.Attribute)
            {
                Org.BouncyCastle.Asn1.Cms.Attribute attr = (Org.BouncyCastle.Asn1.Cms.Attribute)responce;
                // Only the first value of the CMS attribute is used, re-encoded to bytes; an
                // attribute with no values fails on the index.
                verify = VerifyOCSPResponce("", attr.AttrValues[0].ToAsn1Object().GetEncoded());
            }
            else throw new ArgumentException("unknown object: " + responce.GetType().Name, "responce");
        }

        ~OCSPResponce()
        {
            signer_cert = null;
        }

        /// <summary>
        /// Метод проверки подписи ответа и заполнения параметров ответа
        /// </summary>
        /// <param name="profile">Профиль криптопровайдера для инициализации</param>
        /// <param name="responce">Подписанный пакет ответа</param>
        /// <returns>True - если подпись ответа проверена успешно</returns>
        private bool VerifyOCSPResponce(string profile, byte[] responce)
        {
            bool result = false;
            IntPtr hProv = IntPtr.Zero;
            IntPtr hKey = IntPtr.Zero;

            // A non-empty profile names the context to open; null or empty falls back to a
            // verify-only context with no name.
            try
            {
                // 1. Инициализация криптопровайдера
                if (profile != null && !profile.Equals(""))
                    CpTumar.CPAcquireContext(out hProv, profile, 0);
                else
                    CpTumar.CPAcquireContext(out hProv, null, CRYPT_VERIFYCONTEXT);
                // 2. Загрузка OCSP-ответа
                if (!CpTumar.CPImportKey(hProv, responce, (uint)responce.Length, IntPtr.Zero, 0, out hKey))
                    throw new Win32Exception(CpTumar.GetLastErrorCSP(hProv));
                // 3. Определение типа ответа
                byte[] param = new byte[4];
                // paramlen carries the buffer size into each call and comes back holding the
                // length the provider wrote.
                uint paramlen = (uint)param.Length;
                if (!CpTumar.CPGetKeyParam(hProv, hKey, KP_OCSP_TYPE, param, ref paramlen, 0))
                    throw new Win32Exception(CpTumar.GetLastErrorCSP(hProv));
                // Only the first two bytes are read, little-endian on usual platforms: bytes 01 00
                // 00 00 give 1.
                switch (BitConverter.ToUInt16(param, 0))
                {
                    case 0:
                        {
                            status = 0;
                            break;
                        }
                    case 1:
                        {
                            status = 1;
                            // Получения времени выпуска ответа
                            if (!CpTumar.CPGetKeyParam(hProv, hKey, KP_OCSP_REFRESH_TIME, null, ref paramlen, 0))
                                throw new Win32Exception(CpTumar.GetLastErrorCSP(hProv));
                            byte[] paramRefrTime = new byte[paramlen];
                            if (!CpTumar.CPGetKeyParam(hProv, hKey, KP_OCSP_REFRESH_TIME, paramRefrTime, ref paramlen, 0))
                                throw new Win32Exception(CpTumar.GetLastErrorCSP(hProv));
                            // The whole buffer is decoded as ASCII, so the string length equals
                            // the reported parameter length.
                            refr_time = Encoding.ASCII.GetString(paramRefrTime);
                            // Получения причины отзыва
                            paramlen = 4;
                            param = new byte[4];
                            if (!CpTumar.CPGetKeyParam(hProv, hKey, KP_OCSP_REVOKE_REASON, param, ref paramlen, 0))
                                throw new Win32Exception(CpTumar.GetLastErrorCSP(hProv));
                            revoke_reason = BitConverter.ToUInt16(param, 0);
                            break;
                        }
                    case 2:
                        {
                            status = 2;
                            break;
                        }
                    default:
                        {
                            // Any type outside 0 to 2 collapses to 3, so a provider value of 5
                            // reports Status 3.
                            status = 3;
                            break;
                        }
                }
                // 4. Проверка подписи
                // 4a. Получение длины сертификата
                if (!CpTumar.CPGetKeyParam(hProv, hKey, KP_OCSP_SIGNER_CERT, null, ref paramlen, 0))
                    throw new Win32Exception(CpTumar.GetLastErrorCSP(hProv));
                signer_cert = new byte[paramlen];
                if (!CpTumar.CPGetKeyParam(hProv, hKey, KP_OCSP_SIGNER_CERT, signer_cert, ref paramlen, 0))
                    throw new Win32Exception(CpTumar.GetLastErrorCSP(hProv));
                // The response key is released here because hKey is reused for the signer
                // certificate; finally then releases whichever handle hKey holds last.
                CpTumar.CPDestroyKey(hProv, hKey);
                // 4b. Загрузка сертификата
                if (!CpTumar.CPImportKey(hProv, signer_cert, (uint)signer_cert.Length, IntPtr.Zero, 0, out hKey))
                    throw new Win32Exception(CpTumar.GetLastErrorCSP(hProv));
                // 4c. Проверка подписи
                if (!CpTumar.CPVerifySignature(hProv, IntPtr.Zero, responce, (uint)responce.Length, hKey, "", OCSP_RESPONSE_FLAG))
                    throw new Win32Exception(CpTumar.GetLastErrorCSP(hProv));
                // The method either reaches this line or throws, so it returns true whenever it
                // returns.
                result = true;
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                // Key handles are destroyed before the context they belong to is released.
                if (hKey != IntPtr.Zero) CpTumar.CPDestroyKey(hProv, hKey);
                if (hProv != IntPtr.Zero) CpTumar.CPReleaseContext(hProv, 0);
            }
            return result;
        }

        /// <summary>
        /// Статус из ответа
        /// </summary>
        public int Status
        {
            get { return status; }
        }

        /// <summary>
        /// Причина отзыва, если ответ - отозван
        /// </summary>
        public int Reason
        {
            get { return revoke_reason; }
        }

        /// <summary>
        /// Время выпуска ответа, если ответ - отозван
        /// </summary>
        public string RefreshTime
        {
            get { return refr_time; }
        }

        /// <summary>
        /// Сертификат подписанта
        /// </summary>
        public System.Security.Cryptography.X509Certificates.X509Certificate2 SignerCert
        {
            // Each call builds a new X509Certificate2 from the stored raw bytes, so callers get
            // separate instances.
            get { return new System.Security.Cryptography.X509Certificates.X509Certificate2(signer_cert); }
        }
    }
}
