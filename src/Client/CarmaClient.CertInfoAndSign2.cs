using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Helpers = Briraria.Carma.Cryptography.Client.Helpers;
using Converters = Briraria.Carma.Cryptography.Client.Converters;

namespace Briraria.Carma.Cryptography.Client
{
    public partial class CarmaClient:CarmaClientBase
    {
        /// <summary>
        /// Получить информацию о сертифкаторе.
        /// </summary>
        /// <param name="certId">ИД сертификата</param>
        /// <param name="checkValidity">Проверять на валидность</param>
        /// <returns>Результат запроса</returns>
        public CertInfo GetCertInfo(string certId, bool checkValidity = true)
        {
            dynamic request = GetRequestObj(caMode.mode_getcertinfo2, false);


            request.senderCertId = certId;
            request.needExtraction = checkValidity;

            dynamic response = RequestJson(request);



            return CertInfo.ParseDictionary(Converters.SJsonConverter.ToDictionaryRecursive(((System.Text.Json.JsonElement)response.GetProperty("certInfo"))));
        }

        /// <summary>
        /// Получить информацию о сертифкаторах.
        /// </summary>
        /// <param name="certIds">ИД сертификатов</param>
        /// <param name="checkValidity">Проверять на валидность</param>
        /// <returns>Результат запроса</returns>
        public CertInfo[] GetCertInfoMulty(string[] certIds, bool checkValidity = true)
        {
            dynamic request = GetRequestObj(caMode.mode_getcertinfo2multy, false);

            request.senderCertId = String.Join(";", certIds);
            request.needExtraction = checkValidity;

            dynamic response = RequestJson(request);

            object[] certInfoArr = System.Text.Json.JsonSerializer.Deserialize<object[]>(response.GetProperty("certInfos").GetRawText());

            List<CertInfo> listCertInfos = new List<CertInfo>();
            foreach (var certInfoObj in certInfoArr)
            {
                try
                {
                    var crtInfo = CertInfo.ParseDictionary(Converters.SJsonConverter.ToDictionaryRecursive((System.Text.Json.JsonElement)certInfoObj));
                    if (crtInfo != null)
                        listCertInfos.Add(crtInfo);
                }
                catch (InvalidOperationException) { }
            }

            return listCertInfos.ToArray();

        }

        /// <summary>
        /// Получить информацию о сертифкаторах. (Асинхронно).
        /// </summary>
        /// <param name="certIds">ИД сертификатов</param>
        /// <param name="checkValidity">Проверять на валидность</param>
        /// <returns>Результат запроса</returns>
        public async Task<CertInfo[]> GetCertInfoMultyAsync(string[] certIds, bool checkValidity = true, System.Threading.CancellationToken token = default)
        {
            dynamic request = GetRequestObj(caMode.mode_getcertinfo2multy, false);

            request.senderCertId = String.Join(";", certIds);
            request.needExtraction = checkValidity;

            dynamic response = await RequestJsonAsync(request);

            object[] certInfoArr = System.Text.Json.JsonSerializer.Deserialize<object[]>(((System.Text.Json.JsonElement)response.GetProperty("certInfos")));

            List<CertInfo> listCertInfos = new List<CertInfo>();
            foreach (var certInfoObj in certInfoArr)
            {
                try
                {
                    var crtInfo = CertInfo.ParseDictionary(Converters.SJsonConverter.ToDictionaryRecursive((System.Text.Json.JsonElement)certInfoObj));
                    if (crtInfo != null)
                        listCertInfos.Add(crtInfo);
                }
                catch (InvalidOperationException) { }
            }

            return listCertInfos.ToArray();

        }

        /// <summary>
        /// Подписать данные. (Расширенная версия).
        /// </summary>
        /// <param name="data">Данные для подписи (Ссылка на файл)</param>
        /// <param name="signature">Внешняя подпись (Ссылка на файл)</param>
        /// <param name="cert">ИД подписывающего сертификата</param>
        /// <param name="certInclude">Добавлять в подпись сертификат</param>
        /// <param name="isAttached">Подписать с данными (Если false - открепленная подпись)</param>
        /// <param name="addSigner">Добавить подпись к внешней подписи</param>
        /// <param name="comment">Комментарий</param>
        /// <param name="uri">URI</param>
        /// <returns>Результат запроса</returns>
        public byte[] Sign2(byte[] data, byte[] signature, string cert, CertInclude certInclude, bool isAttached, bool addSigner = false, string comment = null, string uri = null)
        {
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream(data))
                return Sign2(ms, signature, cert, certInclude, isAttached, addSigner, comment, uri);

        }
        /// <summary>
        /// Подписать хеш.
        /// </summary>
        /// <param name="hash">Хеш</param>
        /// <param name="cert">ИД подписывающего сертификата</param>
        /// <param name="certInclude">Добавлять в подпись сертификат</param>
        /// <param name="isAttached">Подписать с данными (Если false - открепленная подпись)</param>
        /// <param name="comment">Комментарий</param>
        /// <param name="uri">URI</param>
        /// <returns>Результат запроса</returns>
        public byte[] SignHash(byte[] hash, string cert, CertInclude certInclude, bool isAttached, string comment = null, string uri = null)
        {
            byte[] outSignature = null;

            dynamic request = GetRequestObj(caMode.mode_signhash, false);

            request.certInclude = certInclude;
            request.isAttached = isAttached;

            request.senderCertId = cert;

            if (!string.IsNullOrEmpty(comment))
                request.comment = comment;
            if (!string.IsNullOrEmpty(uri))
                request.uri = uri;


            dynamic response = RequestJsonBinOutputData(request, hash, out outSignature);

            return outSignature;

        }

        public byte[] Sign2(System.IO.Stream data, byte[] signature, string cert, CertInclude certInclude, bool isAttached, bool addSigner = false, string comment = null, string uri = null)
        {

            return Helpers.DataStreamHelper.ReadAllBytes(Sign2Stream(data, signature, cert, certInclude, isAttached, addSigner, comment, uri));
        }
        /// <summary>
        /// Подписать данные.
        /// </summary>
        /// <param name="dataFilename">Данные для подписи</param>
        /// <param name="signatureFilename">Внешняя подпись (Ссылка на файл)</param>
        /// <param name="cert">ИД подписывающего сертификата</param>
        /// <param name="certInclude">Добавлять в подпись сертификат</param>
        /// <param name="isAttached">Подписать с данными (Если false - открепленная подпись)</param>
        /// <param name="addSigner">Добавить подпись к внешней подписи</param>
        /// <param name="comment">Комментарий</param>
        /// <param name="uri">URI</param>
        /// <returns>Результат запроса</returns>
        public byte[] Sign2(string dataFilename, string signatureFilename, string cert, CertInclude certInclude, bool isAttached, bool addSigner = false, string comment = null, string uri = null)
        {
            if (!System.IO.File.Exists(dataFilename))
                throw new System.IO.FileNotFoundException("Файл данных не найден.", dataFilename);
            if (!string.IsNullOrEmpty(signatureFilename) && !System.IO.File.Exists(signatureFilename))
                throw new System.IO.FileNotFoundException("Файл подписи не найден.", signatureFilename);
            using (System.IO.Stream dataStream = new System.IO.FileStream(dataFilename, System.IO.FileMode.Open,
                                                                 System.IO.FileAccess.Read))
                return Helpers.DataStreamHelper.ReadAllBytes(
                    Sign2Stream(dataStream,  
                            (!string.IsNullOrEmpty(signatureFilename) ? System.IO.File.ReadAllBytes(signatureFilename) : null),
                            cert, certInclude, isAttached, addSigner, comment, uri));
        }
    }
}
