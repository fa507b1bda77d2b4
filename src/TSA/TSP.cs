using System;
using System.ComponentModel;
using System.Text;
using Kz.BelvaTro.CPWrapper;
using Kz.BelvaTro.src.security;
using License = Kz.BelvaTro.src.security.License;

namespace Kz.BelvaTro.TSA
{
    /// <summary>
    /// Wraps the provider's timestamp handling. Builds a request, then checks a response and holds
    /// the fields read from it.
    /// </summary>
    internal class TSP
    {
        /// <summary>
        /// Status read from the response. Zero is the only value that makes VerifyTSP read hash,
        /// policy, time, sn, nonce and dn.
        /// </summary>
        public int status;
        /// <summary>
        /// Server certificate data, read on every VerifyTSP call whatever the status.
        /// </summary>
        public byte[] sn_cert;
        /// <summary>
        /// This field and the ones below stay null until VerifyTSP runs with a zero status.
        /// </summary>
        public byte[] hash;
        public byte[] policy;
        public byte[] time;
        public byte[] sn;
        public byte[] nonce;
        public byte[] dn;

        /// <summary>
        /// The licence is checked before anything else, so no instance exists unless License.Check
        /// returned true.
        /// </summary>
        public TSP()
        {
            License l = new License();
            if (!l.Check())
            {
                throw new Exception("Проблемы с лицензией. Обратитесь к поставщику");
            }
        }

        /// <summary>
        /// Drops the references to the byte arrays when the object is finalized. No native handles
        /// are held in fields, so there is nothing else to release here.
        /// </summary>
        ~TSP() 
        {
            sn_cert = null;
            hash = null;
            policy = null;
            time = null;
            sn = null;
            nonce = null;
            dn = null;
        }

        /// <summary>
        /// Формирование запроса на сервер TSP.
        /// </summary>
        /// <param name="profile">Профиль пользователя</param>
        /// <param name="data">Данные, на которые ставится отметка времени</param>
        /// <param name="request_server_cert">true для возвращения сертификата</param>
        /// <returns>TSP-запрос</returns>
        public byte[] FormTSP(string profile, byte[] data, bool request_server_cert)
        {
            // Handles start at zero so the finally block releases only what was acquired.
            IntPtr CP = IntPtr.Zero;
            IntPtr hHash = IntPtr.Zero;
            byte[] request = null;
            try
            {
                // The profile selects the user's key container. All later calls take this context.
                CpTumar.CPAcquireContext(out CP, profile, 0);

                // Создание Хэш; 32797 - алгоритм TSTINFO
                if (!CpTumar.CPCreateHash(CP, CpTumar.CALG_TGR3411, 0, 0, out hHash))
                {
                    throw new Win32Exception(CpTumar.GetLastErrorCSP(CP));
                }

                // Хэширование данных
                if (!CpTumar.CPHashData(CP, hHash, data, (uint)data.Length, 0))
                {
                    throw new Win32Exception(CpTumar.GetLastErrorCSP(CP));
                }

                //Запрос на установку параметров ресурса
                byte[] oid = System.Text.Encoding.ASCII.GetBytes(CpTumar.APP_TSP_POLICY);
                // HP_TIME_STAMP_OID gets the ASCII text of the dotted identifier, not its DER encoding.
                if (!CpTumar.CPSetHashParam(CP, hHash, CpTumar.HP_TIME_STAMP_OID, oid, 0))
                {
                    throw new Win32Exception(CpTumar.GetLastErrorCSP(CP));
                }

                // HP_TIME_STAMP_CRT is set only when asked for. Otherwise the provider's default
                // applies.
                if (request_server_cert)
                {
                    // Получить параметры TSP о запросе на возвращение сертификата TSP сервера
                    byte[] cert = BitConverter.GetBytes(1);
                    // BitConverter.GetBytes(1) gives 4 bytes holding the integer 1 in machine byte
                    // order, e.g. 01 00 00 00 on little-endian.
                    if (!CpTumar.CPSetHashParam(CP, hHash, CpTumar.HP_TIME_STAMP_CRT, cert, 0))
                    {
                        throw new Win32Exception(CpTumar.GetLastErrorCSP(CP));
                    }
                }

                // The request is fetched in two calls. The first passes a null buffer and only
                // writes the needed size into dwLen.
                uint dwLen = 0;
                //запрос на получение длины запроса по RFC3161
                if (!CpTumar.CPGetHashParam(CP, hHash, CpTumar.HP_TIME_STAMP_REQ, null, ref dwLen, 0))
                {
                    throw new Win32Exception(CpTumar.GetLastErrorCSP(CP));
                }

                // The buffer is sized from the length the provider reported. The second call fills
                // it and may lower dwLen.
                request = new byte[dwLen];
                if (!CpTumar.CPGetHashParam(CP, hHash, CpTumar.HP_TIME_STAMP_REQ, request, ref dwLen, 0))
                {
                    throw new Win32Exception(CpTumar.GetLastErrorCSP(CP));
                }
            }
            catch (Exception error)
            {
                throw error;
            }
            finally
            {
                // The hash is destroyed before its context, since the hash handle was created from
                // it.
                if (hHash != IntPtr.Zero) { CpTumar.CPDestroyHash(CP, hHash); }
                if (CP != IntPtr.Zero) { CpTumar.CPReleaseContext(CP, 0); }
            }
            // Reached only when every provider call succeeded. Any failure throws a Win32Exception
            // with the provider's error code.
            return request;
        }

        /// <summary>
        /// Метод проверки TSP-ответа.
        /// </summary>
        /// <param name="cert">Сертификат</param>
        /// <param name="data">Данные</param>
        /// <returns>true - подпись верна, false - подпись не верна.</returns>
        public bool VerifyTSP(byte[] cert, byte[] data)
        {
            // Set to true only after the signature check passes. A failed check throws instead of
            // returning false.
            bool verified = false;

            // Zero-initialised so the finally block releases only what was acquired.
            IntPtr CP = 0;
            IntPtr hKey = 0;
            IntPtr hHash = 0;

            try
            {
                //Получить описатель CP и перевести его в режим выполнения Crypto-Pro TSP; этот режим имеет значение
                //CRYPT_ENABLE_CP TSP: значение параметра - VERIFY_CONTEXT, INC_CP_TSP
                CpTumar.CPAcquireContext(out CP, null, CpTumar.CRYPT_VERIFYCONTEXT);

                //Импортировать открытый ключ, с помощью которого будет осуществляться проверка правильности ТSА-признака. 
                //В качестве открытого ключа выступает ключ centralTSA. Получить сертификат центрального TSA-центра и 
                //импортировать ключ из полученного сертификата. Пользователь обязан заранее обзавестись сертификатом
                //центрального TSA-центра.
                if (!CpTumar.CPImportKey(CP, cert, (uint)cert.Length, IntPtr.Zero, 0, out hKey))
                {
                    throw new Win32Exception(CpTumar.GetLastErrorCSP(CP));
                }

                //Создать хэш. Алгортим - 32797, значение данных хэшируемого сообщения - данные TSP
                if (!CpTumar.CPCreateHash(CP, CpTumar.CALG_TGR3411, 0, 0, out hHash))
                {
                    throw new Win32Exception(CpTumar.GetLastErrorCSP(CP));
                }

                //Установить значение хэшируемых данных как TSP-ответ
                if (!CpTumar.CPSetHashParam(CP, hHash, CpTumar.HP_TSTAMP_BODY, data, 0))
                {
                    throw new Win32Exception(CpTumar.GetLastErrorCSP(CP));
                }

                //Получить статус ответа; если он равен 0 - проверка прошла удачно
                byte[] result = new byte[4];
                // dw starts as the 4-byte size of the status buffer. Later, each size query
                // overwrites it before the matching fill call.
                uint dw = 4;
                if (!CpTumar.CPGetHashParam(CP, hHash, CpTumar.HP_TSTAMP_STATUS, result, ref dw, 0))
                {
                    throw new Win32Exception(CpTumar.GetLastErrorCSP(CP));
                }
                // Decoded in machine byte order from the 4 bytes the provider wrote.
                status = BitConverter.ToInt32(result, 0);
                //тип параметра - TSP-сертификат сервера

                if (!CpTumar.CPGetHashParam(CP, hHash, CpTumar.HP_PKCS7_SI_SN, null, ref dw, 0))
                {
                    throw new Win32Exception(CpTumar.GetLastErrorCSP(CP));
                }

                // Sized from the length the provider just reported in dw.
                sn_cert = new byte[dw];
                if (!CpTumar.CPGetHashParam(CP, hHash, CpTumar.HP_PKCS7_SI_SN, sn_cert, ref dw, 0))
                {
                    throw new Win32Exception(CpTumar.GetLastErrorCSP(CP));
                }

                // With a nonzero status only status and sn_cert change. The other fields keep
                // whatever they held before.
                if (status == 0)
                {
                    //Получить значение хэшируемых данных
                    if (!CpTumar.CPGetHashParam(CP, hHash, CpTumar.HP_TSTAMP_HASH, null, ref dw, 0))
                    {
                        throw new Win32Exception(CpTumar.GetLastErrorCSP(CP));
                    }

                    hash = new byte[dw];
                    if (!CpTumar.CPGetHashParam(CP, hHash, CpTumar.HP_TSTAMP_HASH, hash, ref dw, 0))
                    {
                        throw new Win32Exception(CpTumar.GetLastErrorCSP(CP));
                    }

                    //параметры временной метки;
                    if (!CpTumar.CPGetHashParam(CP, hHash, CpTumar.HP_TSTAMP_POLICY, null, ref dw, 0))
                    {
                        throw new Win32Exception(CpTumar.GetLastErrorCSP(CP));
                    }

                    policy = new byte[dw];
                    if (!CpTumar.CPGetHashParam(CP, hHash, CpTumar.HP_TSTAMP_POLICY, policy, ref dw, 0))
                    {
                        throw new Win32Exception(CpTumar.GetLastErrorCSP(CP));
                    }

                    if (!CpTumar.CPGetHashParam(CP, hHash, CpTumar.HP_TSTAMP_TIME, null, ref dw, 0))
                    {
                        throw new Win32Exception(CpTumar.GetLastErrorCSP(CP));
                    }

                    time = new byte[dw];
                    if (!CpTumar.CPGetHashParam(CP, hHash, CpTumar.HP_TSTAMP_TIME, time, ref dw, 0))
                    {
                        throw new Win32Exception(CpTumar.GetLastErrorCSP(CP));
                    }

                    if (!CpTumar.CPGetHashParam(CP, hHash, CpTumar.HP_TSTAMP_SN, null, ref dw, 0))
                    {
                        throw new Win32Exception(CpTumar.GetLastErrorCSP(CP));
                    }

                    sn = new byte[dw];
                    if (!CpTumar.CPGetHashParam(CP, hHash, CpTumar.HP_TSTAMP_SN, sn, ref dw, 0))
                    {
                        throw new Win32Exception(CpTumar.GetLastErrorCSP(CP));
                    }

                    //тип параметра - TSP-nonce
                    if (!CpTumar.CPGetHashParam(CP, hHash, CpTumar.HP_TSTAMP_NONCE, null, ref dw, 0))
                    {
                        throw new Win32Exception(CpTumar.GetLastErrorCSP(CP));
                    }

                    nonce = new byte[dw];
                    if (!CpTumar.CPGetHashParam(CP, hHash, CpTumar.HP_TSTAMP_NONCE, nonce, ref dw, 0))
                    {
                        throw new Win32Exception(CpTumar.GetLastErrorCSP(CP));
                    }

                    //тип параметра - distinguish name сервера
                    if (!CpTumar.CPGetHashParam(CP, hHash, CpTumar.HP_TSTAMP_DN, null, ref dw, 0))
                    {
                        throw new Win32Exception(CpTumar.GetLastErrorCSP(CP));
                    }

                    dn = new byte[dw];
                    if (!CpTumar.CPGetHashParam(CP, hHash, CpTumar.HP_TSTAMP_DN, dn, ref dw, 0))
                    {
                        throw new Win32Exception(CpTumar.GetLastErrorCSP(CP));
                    }
                }

                //Проверить правильность ТSА-признака
                if (CpTumar.CPVerifySignature(CP, IntPtr.Zero, data, (uint)data.Length, hKey, "", CpTumar.CRYPT_OBJECT_TSP))
                {
                    // Only on success. Failure throws with the provider's last error.
                    verified = true;
                }
                else
                {
                    throw new Win32Exception(CpTumar.GetLastErrorCSP(CP));
                }

            }
            catch (Exception error)
            {
                throw error;
            }
            finally
            {
                // Release order is hash, then key, then context, since the first two belong to the
                // context. Only the handles that were acquired are released, on every path.
                if (hHash != IntPtr.Zero) { CpTumar.CPDestroyHash(CP, hHash); }
                if (hKey != IntPtr.Zero) { CpTumar.CPDestroyKey(CP, hKey); }
                if (CP != IntPtr.Zero) { CpTumar.CPReleaseContext(CP, 0); }
            }

            // Always true when reached.
            return verified;
        }
    }
}
