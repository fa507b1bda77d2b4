using System;
using System.ComponentModel;
using System.Text;
using Kz.BelvaTro.CPWrapper;
using Kz.BelvaTro.src.security;
using Attribute = Org.BouncyCastle.Asn1.Cms.Attribute;
using License = Kz.BelvaTro.src.security.License;

namespace Kz.BelvaTro.TSA
{
    /// <summary>
    /// Holds one timestamp request. It is built entirely in the constructor and never changes
    /// afterwards.
    /// </summary>
    public class TSPRequest
    {
        private byte[] request;

        /// <summary>
        /// Метод конструирует TSP-запрос.
        /// </summary>
        /// <param name="profile">Профиль пользователя</param>
        /// <param name="data">Данные, для которых строится TSP-ответ</param>
        /// <param name="request_server_cert">флаг для получения сертификата TSP-сервера</param>
        public TSPRequest(string profile, byte[] data, bool request_server_cert)
        {
            // Same licence gate as the other entry points. It throws before any provider context
            // is opened.
            License l = new License();
            if (!l.Check())
            {
                throw new Exception("Проблемы с лицензией. Обратитесь к поставщику");
            }
            // Any provider failure here comes out of the constructor as a Win32Exception, so no
            // half-built request exists.
            request = FormTSP(profile, data, request_server_cert);
        }

        /// <summary>
        /// Закрытый метод, формирующий TSP-запрос.
        /// </summary>
        /// <param name="profile">Профиль пользователя</param>
        /// <param name="data">Данные, для которых строится TSP-ответ</param>
        /// <param name="request_server_cert">флаг для получения сертификата TSP-сервера</param>
        /// <returns>массив байт запроса</returns>
        private byte[] FormTSP(string profile, byte[] data, bool request_server_cert)
        {
            // Zero means not acquired. The finally block tests these before releasing.
            IntPtr CP = IntPtr.Zero;
            IntPtr hHash = IntPtr.Zero;
            byte[] request = null;

            try
            {
                //Получить основной модуль CSP
                CpTumar.CPAcquireContext(out CP, profile, 0);

                //Создать хэш; алгоритм хэширования имеет значение, равное значению параметра CALG_TSTINFO, 
                //т.е. поддерживает формат tsp-запроса (32797)
                if (!CpTumar.CPCreateHash(CP, CpTumar.CALG_TGR3411, 0, 0, out hHash))
                {
                    throw new Win32Exception(CpTumar.GetLastErrorCSP(CP));
                }

                //Осуществить хэширование данных и установить значение хэшируемых данных
                if (!CpTumar.CPHashData(CP, hHash, data, (uint)data.Length, 0))
                {
                    throw new Win32Exception(CpTumar.GetLastErrorCSP(CP));
                }

                //Запрос на установку параметров ресурса
                byte[] oid = System.Text.Encoding.ASCII.GetBytes(CpTumar.APP_TSP_POLICY);
                if (!CpTumar.CPSetHashParam(CP, hHash, CpTumar.HP_TIME_STAMP_OID, oid, 0))
                {
                    throw new Win32Exception(CpTumar.GetLastErrorCSP(CP));
                }

                if (request_server_cert)
                {
                    //Получить параметры TSP о запросе на возвращение сертификата TSP сервера
                    byte[] cert = BitConverter.GetBytes(1);
                    if (!CpTumar.CPSetHashParam(CP, hHash, CpTumar.HP_TIME_STAMP_CRT, cert, 0))
                    {
                        throw new Win32Exception(CpTumar.GetLastErrorCSP(CP));
                    }
                }

                //формирование запроса на TSP-сервер:
                uint dwLen = 0;
                //запрос на получение длины запроса по RFC3161
                if (!CpTumar.CPGetHashParam(CP, hHash, CpTumar.HP_TIME_STAMP_REQ, null, ref dwLen, 0))
                {
                    throw new Win32Exception(CpTumar.GetLastErrorCSP(CP));
                }
                // Sized from the length returned by the size-only call above. The second call
                // writes into this buffer.
                request = new byte[dwLen];

                //запрос на получение TSP-запроса по RFC3161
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
                // The hash is only destroyed if CPCreateHash produced it, and always before the
                // context is released.
                if (hHash != IntPtr.Zero)
                {
                    //Уничтожить хэш и освободить все связанные с ним ресурсы. 
                    CpTumar.CPDestroyHash(CP, hHash);
                }
                // The context is released last, after every object created from it.
                if (CP != IntPtr.Zero)
                {
                    // Освободить контекст CSP пользователя и все связанные с ним ресурсы.
                    CpTumar.CPReleaseContext(CP, 0);
                }
            }

            return request;
        }

        /// <summary>
        /// TSP-запрос
        /// </summary>
        /// <returns>массив байт запроса</returns>
        public byte[] GetEncoded()
        {
            // Returns the stored array itself. Changes by the caller show up in later calls.
            return request;
        }
    }

    /// <summary>
    /// Класс, отвечающий за проверку и обработку TSP-ответа.
    /// </summary>
    public class TSPResponce
    {
        /// <summary>
        /// Status from HP_TSTAMP_STATUS of the response. It is only read after the signature has
        /// checked out.
        /// </summary>
        private int status;
        /// <summary>
        /// The raw response bytes exactly as they were passed to ParseTSP.
        /// </summary>
        private byte[] responce;
        private byte[] sn_cert;
        /// <summary>
        /// This field and the ones down to dn are filled only when status is zero. Otherwise they
        /// stay null.
        /// </summary>
        private byte[] hash;
        private byte[] policy;
        private byte[] time;
        private byte[] sn;
        private byte[] nonce;
        private byte[] dn;
        /// <summary>
        /// Result of GetTSPFields. Since failure throws, a constructed object always holds true
        /// here.
        /// </summary>
        private bool verified;

        /// <summary>
        /// Метод получает объект, проверяет и разбирает его.
        /// </summary>
        /// <param name="data">TSP-объект</param>
        /// <param name="cert">Сертификат, проверяющий подпись TSP</param>
        public TSPResponce(Attribute data, byte[] cert)
        {
            License l = new License();
            if (!l.Check())
            {
                throw new Exception("Проблемы с лицензией. Обратитесь к поставщику");
            }

            // Like the Object overload, only the first attribute value, the token, is checked.
            ParseTSP(data.AttrValues[0].ToAsn1Object().GetEncoded(), cert);
        }

        /// <summary>
        /// Метод получает объект, проверяет и разбирает его.
        /// </summary>
        /// <param name="data">TSP-объект</param>
        /// <param name="cert">Сертификат, проверяющий подпись TSP</param>
        public TSPResponce(Object data, byte[] cert)
        {
            // Chosen when the static type is not Attribute. Only Attribute instances are accepted
            // at run time.
            if (data is Attribute)
            {
                Attribute at = (Attribute)data;
                // Only the first attribute value is used. Any further values are ignored, and an
                // empty value set fails on the index.
                ParseTSP(at.AttrValues[0].ToAsn1Object().GetEncoded(), cert);
            }
            else
            {
                // Any other runtime type is rejected, and its type name is put into the message.
                throw new ArgumentException("unknown object: " + data.GetType().Name, "data");
            }
        }

        /// <summary>
        /// Метод получает объект, проверяет и разбирает его.
        /// </summary>
        /// <param name="data">TSP-объект</param>
        /// <param name="cert">Сертификат, проверяющий подпись TSP</param>
        public TSPResponce(byte[] data, byte[] cert)
        {
            // The bytes are taken as the already encoded response.
            ParseTSP(data, cert);
        }

        /// <summary>
        /// Stores the input first. Then it verifies and fills the fields, and any failure
        /// propagates to the constructor.
        /// </summary>
        internal void ParseTSP(byte[] data, byte[] cert)
        {
            responce = data;
            verified = GetTSPFields(data, cert);
        }

        /// <summary>
        /// Метод проверяет TSP-ответ.
        /// </summary>
        /// <param name="data">Данные</param>
        /// <param name="cert">Сертификат, проверяющий подпись TSP</param>
        /// <returns>true - верна, false - не верна</returns>
        private bool GetTSPFields(byte[] data, byte[] cert)
        {
            // Becomes true only inside the branch where the signature check passed.
            bool verified = false;

            // Zero marks a handle as not acquired. The finally block releases only the non-zero
            // ones.
            IntPtr CP = IntPtr.Zero;
            IntPtr hKey = IntPtr.Zero;
            IntPtr hHash = IntPtr.Zero;

            try
            {
                //Получить описатель CP и перевести его в режим выполнения Crypto-Pro TSP; этот режим имеет значение
                //CRYPT_VERIFYCONTEXT и INC_CP_TSP TSP: значение параметра - VERIFY_CONTEXT, INC_CP_TSP
                CpTumar.CPAcquireContext(out CP, null, CpTumar.CRYPT_VERIFYCONTEXT);

                //Импортировать открытый ключ, с помощью которого будет осуществляться проверка правильности ТSА-признака. 
                //В качестве открытого ключа выступает ключ centralTSA. Получить сертификат центрального TSA-центра и 
                //импортировать ключ из полученного сертификата. Пользователь обязан заранее обзавестись сертификатом
                //центрального TSA-центра.
                if (!CpTumar.CPImportKey(CP, cert, (uint)cert.Length, IntPtr.Zero, 0, out hKey))
                {
                    throw new Win32Exception(CpTumar.GetLastErrorCSP(CP));
                }
                //Проверить правильность ТSА-признака
                if (CpTumar.CPVerifySignature(CP, IntPtr.Zero, data, (uint)data.Length, hKey, "", CpTumar.CRYPT_OBJECT_TSP))
                {
                    // The signature is checked first. Fields are read from the response only after
                    // it holds, so nothing is parsed from an unverified response.
                    verified = true;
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
                    // The status buffer is 4 bytes. After this call dw is reused for every later
                    // size query.
                    uint dw = 4;
                    if (!CpTumar.CPGetHashParam(CP, hHash, CpTumar.HP_TSTAMP_STATUS, result, ref dw, 0))
                    {
                        throw new Win32Exception(CpTumar.GetLastErrorCSP(CP));
                    }
                    // Decoded in machine byte order. Zero is the only value that leads on to the
                    // field queries below.
                    status = BitConverter.ToInt32(result, 0);

                    //тип параметра - TSP-сертификат сервера
                    if (!CpTumar.CPGetHashParam(CP, hHash, CpTumar.HP_PKCS7_SI_SN, null, ref dw, 0))
                    {
                        throw new Win32Exception(CpTumar.GetLastErrorCSP(CP));
                    }

                    // Each field uses two calls. The null-buffer call writes the size into dw, and
                    // the second fills the array of that size.
                    sn_cert = new byte[dw];
                    if (!CpTumar.CPGetHashParam(CP, hHash, CpTumar.HP_PKCS7_SI_SN, sn_cert, ref dw, 0))
                    {
                        throw new Win32Exception(CpTumar.GetLastErrorCSP(CP));
                    }

                    // A nonzero status still leaves status and sn_cert filled, so callers can
                    // inspect why the response was rejected.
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
                }
                else
                {
                    // A signature that fails to verify is reported as an exception carrying the
                    // provider's error code, not as a false result.
                    throw new Win32Exception(CpTumar.GetLastErrorCSP(CP));
                }
            }
            finally
            {
                //Уничтожить описатель в CryptoPro TSP хэш-объекта CP_TSP и освободить все связанные с ним ресурсы.
                if (hHash != IntPtr.Zero)
                {
                    // Destroyed before the key and context, since it was created from that
                    // context.
                    CpTumar.CPDestroyHash(CP, hHash);
                }

                //Уничтожить открытый ключ и освободить все связанные с ним ресурсы.
                if (hKey != IntPtr.Zero)
                {
                    // The imported key is released before the context that owns it.
                    CpTumar.CPDestroyKey(CP, hKey);
                }

                //Освободить контекст CSP пользователя и все связанные с ним ресурсы.
                if (CP != IntPtr.Zero)
                {
                    // Released last, after every hash and key created from it.
                    CpTumar.CPReleaseContext(CP, 0);
                }
            }
            // Always true when reached, because every failing path throws first.
            return verified;
        }

        /// <summary>
        /// TSP-ответ
        /// </summary>
        /// <returns>Массив байт TSP-ответа</returns>
        public byte[] GetEncoded()
        {
            // Returns the stored input array itself, not a copy.
            return responce;
        }

        /// <summary>
        /// Серийный номер сертификата TSP-сервера
        /// </summary>
        /// <returns>Серийный номер сертификата TSP-сервера</returns>
        public byte[] GetServerCertSN()
        {
            // Filled whenever the signature check passed, whatever the status.
            return sn_cert;
        }

        /// <summary>
        /// Хэш-значение
        /// </summary>
        /// <returns>Хэш-значение данных</returns>
        public byte[] GetHash()
        {
            // Null unless the status was zero.
            return hash;
        }
        
        /// <summary>
        /// Параметры временной метки
        /// </summary>
        /// <returns>Параметры TSA-политики</returns>
        public byte[] GetPolicy()
        {
            // Null unless the status was zero.
            return policy;
        }
        
        /// <summary>
        /// Время постановки отметки
        /// </summary>
        /// <returns>Время постановки отметки</returns>
        public byte[] GetTime()
        {
            // Raw bytes from the provider, null unless the status was zero. No conversion to a
            // date is done here.
            return time;
        }
        
        /// <summary>
        /// SN модуля TSA
        /// </summary>
        /// <returns>Серийный номер TSA</returns>
        public byte[] GetSN()
        {
            // Null unless the status was zero.
            return sn;
        }

        /// <summary>
        /// Случайное значение
        /// </summary>
        /// <returns>Nonce</returns>
        public byte[] GetNonce()
        {
            // Null unless the status was zero.
            return nonce;
        }
        
        /// <summary>
        /// DN TSA - сервера
        /// </summary>
        /// <returns>Массив байт DistinguishName TSA-сервера</returns>
        public byte[] GetServerCertDN()
        {
            // Raw bytes from the provider, null unless the status was zero.
            return dn;
        }
        
        /// <summary>
        /// Статус проверки TSP-ответа
        /// </summary>
        /// <returns>Статус проверки подписи TSP-ответа</returns>
        public int GetStatus()
        {
            // Zero means the detail fields above were read.
            return status;
        }
    }
}
