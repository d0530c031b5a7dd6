using System.Text.Json;
using Briraria.Carma.Cryptography.Client.Helpers;

namespace Briraria.Carma.Cryptography.Client;

public partial class CarmaClient : CarmaClientBase
{
    /// <summary>
    ///     Подписывает данные
    /// </summary>
    /// <param name="data">Поток с данными для подписи</param>
    /// <param name="signature">Буфер с содержимым подписи</param>
    /// <param name="certInclude">Режим включения сертификата</param>
    /// <param name="cert">ID сертификата</param>
    /// <param name="isAttached">Признак создания прикрепленной подписи</param>
    /// <param name="addSigner">Добавить подписывающего</param>
    /// <param name="comment">Комментарий</param>
    /// <param name="uri">Ссылка на точку сверки</param>
    /// <returns>Поток с подписанными данными или подписью</returns>
    public Stream Sign2Stream(Stream data, byte[] signature, string cert, CertInclude certInclude, bool isAttached,
        bool addSigner = false, string comment = null, string uri = null)
    {
        Stream outputStr = null;
        var reqObj = GetRequestObjStream(caMode.mode_streamsign);
        reqObj.certInclude = certInclude;
        reqObj.isAttached = isAttached;

        if (!isAttached && signature != null && signature.Length > 0)
        {
            reqObj.sendSignData = Convert.ToBase64String(signature);
        }

        reqObj.senderCertId = cert;
        reqObj.addSigner = addSigner;

        if (!string.IsNullOrEmpty(comment))
        {
            reqObj.comment = comment;
        }

        if (!string.IsNullOrEmpty(uri))
        {
            reqObj.uri = uri;
        }

        RequestJsonStreamOutputStream(reqObj, data, out outputStr);

        return outputStr;
    }


    /// <summary>
    ///     Подписывает данные
    /// </summary>
    /// <param name="data">Поток с данными для подписи</param>
    /// <param name="signature">Буфер с содержимым подписи</param>
    /// <param name="certInclude">Режим включения сертификата</param>
    /// <param name="cert">ID сертификата</param>
    /// <param name="isAttached">Признак создания прикрепленной подписи</param>
    /// <param name="addSigner">Добавить подписывающего</param>
    /// <param name="comment">Комментарий</param>
    /// <param name="uri">Ссылка на точку сверки</param>
    /// <param name="token">Признак отмены операции</param>
    /// <returns>Поток с подписанными данными или подписью</returns>
    public async Task<Stream> Sign2StreamAsync(Stream data, byte[] signature, string cert, CertInclude certInclude,
        bool isAttached, bool addSigner = false, string comment = null, string uri = null,
        CancellationToken token = default)
    {
        return await ExecuteRequestAsync(async () =>
        {
            var reqObj = GetRequestObjStream(caMode.mode_streamsign);
            reqObj.certInclude = certInclude;
            reqObj.isAttached = isAttached;

            if (!isAttached && signature != null && signature.Length > 0)
            {
                reqObj.sendSignData = Convert.ToBase64String(signature);
            }

            reqObj.senderCertId = cert;
            reqObj.addSigner = addSigner;

            if (!string.IsNullOrEmpty(comment))
            {
                reqObj.comment = comment;
            }

            if (!string.IsNullOrEmpty(uri))
            {
                reqObj.uri = uri;
            }

            return await RequestJsonStreamOutputStreamAsync(reqObj, data, token);
        }).ConfigureAwait(false);
    }

    /// <summary>
    ///     Добавляет подпись
    /// </summary>
    /// <param name="signature">Поток с содержимым подписи</param>
    /// <param name="certInclude">Режим включения сертификата</param>
    /// <param name="cert">ID сертификата</param>
    /// <param name="signerIndex">Индекс подписанта в подписи</param>
    /// <param name="isAttached">Признак создания прикрепленной подписи</param>
    /// <param name="comment">Комментарий</param>
    /// <param name="uri">Ссылка на точку сверки</param>
    /// <returns>Буфер с подписанными данными или подписью</returns>
    public byte[] CoSign(Stream signature, string cert, CertInclude certInclude, uint signerIndex, bool isAttached,
        string comment = null, string uri = null)
    {
        return DataStreamHelper.ReadAllBytes(CoSignStream(signature, cert, certInclude, signerIndex, isAttached, comment, uri));
    }

    /// <summary>
    ///     Добавляет подпись
    /// </summary>
    /// <param name="signature">Поток с содержимым подписи</param>
    /// <param name="certInclude">Режим включения сертификата</param>
    /// <param name="cert">ID сертификата</param>
    /// <param name="signerIndex">Индекс подписанта в подписи</param>
    /// <param name="isAttached">Признак создания прикрепленной подписи</param>
    /// <param name="comment">Комментарий</param>
    /// <param name="uri">Ссылка на точку сверки</param>
    /// <returns>Поток с подписанными данными или подписью</returns>
    public Stream CoSignStream(Stream signature, string cert, CertInclude certInclude, uint signerIndex, bool isAttached,
        string comment = null, string uri = null)
    {
        Stream outputStr = null;
        var reqObj = GetRequestObjStream(caMode.mode_streamcosign);
        reqObj.certInclude = certInclude;
        reqObj.isAttached = isAttached;

        reqObj.senderCertId = cert;

        if (!string.IsNullOrEmpty(comment))
        {
            reqObj.comment = comment;
        }

        if (!string.IsNullOrEmpty(uri))
        {
            reqObj.uri = uri;
        }

        reqObj.signerIndex = signerIndex;

        RequestJsonStreamOutputStream(reqObj, signature, out outputStr);

        return outputStr;
    }

    /// <summary>
    ///     Добавляет подпись
    /// </summary>
    /// <param name="signature">Буфер с содержимым подписи</param>
    /// <param name="cert">ID сертификата</param>
    /// <param name="certInclude">Режим включения сертификата</param>
    /// <param name="signerIndex">Индекс подписанта в подписи</param>
    /// <param name="isAttached">Признак создания прикрепленной подписи</param>
    /// <param name="comment">Комментарий</param>
    /// <param name="uri">Ссылка на точку сверки</param>
    /// <returns>Буфер с подписанными данными или подписью</returns>
    public byte[] CoSign(byte[] signature, string cert, CertInclude certInclude, uint signerIndex, bool isAttached,
        string comment = null, string uri = null)
    {
        using var ms = new MemoryStream(signature);

        return CoSign(ms, cert, certInclude, signerIndex, isAttached, comment, uri);
    }

    public Stream SignAC(Stream data, string certId, byte[] attrCert)
    {
        Stream stream = null;
        try
        {
            var reqObj = GetRequestObjStream(caMode.mode_streamsign);
            reqObj.certInclude = CertInclude.FullChain;
            reqObj.isAttached = false;

            reqObj.senderCertId = certId;
            reqObj.attrCert = Convert.ToBase64String(attrCert);


            RequestJsonStreamOutputStream(reqObj, data, out stream);

            return stream;
        }
        catch
        {
            stream?.Dispose();
            throw;
        }
    }

    public async Task<Stream> SignACAsync(Stream data, string certId, byte[] attrCert, CancellationToken token = default)
    {
        try
        {
            var reqObj = GetRequestObjStream(caMode.mode_streamsign);
            reqObj.certInclude = CertInclude.FullChain;
            reqObj.isAttached = false;

            reqObj.senderCertId = certId;
            reqObj.attrCert = Convert.ToBase64String(attrCert);


            return await RequestJsonStreamOutputStreamAsync(reqObj, data, token).ConfigureAwait(false);
        }
        catch
        {
            throw;
        }
    }

    /// <summary>
    ///     Подписывает данные
    /// </summary>
    /// <param name="data">Буфер с данными для подписи</param>
    /// <param name="certId">ID сертификата</param>
    /// <returns>Буфер с подписанными данными или подписью</returns>
    public byte[] Sign(byte[] data, string certId)
    {
        return Sign2(data, null, certId, CertInclude.FullChain, false);
    }

    /// <summary>
    ///     Подписывает данные
    /// </summary>
    /// <param name="data">Поток с данными для подписи</param>
    /// <param name="certId">ID сертификата</param>
    /// <returns>Буфер с подписанными данными или подписью</returns>
    public byte[] Sign(Stream data, string certId)
    {
        return Sign2(data, null, certId, CertInclude.FullChain, false);
    }

    /// <summary>
    ///     Подписывает данные
    /// </summary>
    /// <param name="data">Поток с данными для подписи</param>
    /// <param name="certId">ID сертификата</param>
    /// <returns>Поток с подписанными данными или подписью</returns>
    public async Task<Stream> SignAsync(Stream data, string certId, CancellationToken token = default)
    {
        return await Sign2StreamAsync(data, null, certId, CertInclude.FullChain, false, false, null, null, token)
            .ConfigureAwait(false);
    }


    /// <summary>
    ///     Подписывает данные в файле
    /// </summary>
    /// <param name="dataFilename">Полный путь к файлу с данными для подписи</param>
    /// <param name="certId">ID сертификата</param>
    /// <returns>Буфер с подписанными данными или подписью</returns>
    public byte[] Sign(string dataFilename, string certId)
    {
        return Sign2(dataFilename, null, certId, CertInclude.FullChain, false);
    }

    /// <summary>
    ///     Возвращает информацию о подписях в файле подписи
    /// </summary>
    /// <param name="dataFilename">Полный путь к файлу с данными для подписи</param>
    /// <param name="signatureFilename">Полный путь к файлу с подписью</param>
    /// <returns>Массив с информацией о подписях</returns>
    public SignInfo[] GetSignInfo(string dataFilename, string signatureFilename)
    {
        if (!string.IsNullOrEmpty(dataFilename))
        {
            if (!File.Exists(dataFilename))
            {
                throw new FileNotFoundException(dataFilename);
            }
        }

        if (!string.IsNullOrEmpty(signatureFilename))
        {
            if (!File.Exists(signatureFilename))
            {
                throw new FileNotFoundException(signatureFilename);
            }
        }

        var dataStr = !string.IsNullOrEmpty(dataFilename)
            ? new FileStream(dataFilename, FileMode.Open, FileAccess.Read, FileShare.Read)
            : (Stream)new MemoryStream(new byte[1]);

        using var ds = dataStr;
        byte[] signature = null;

        if (!string.IsNullOrEmpty(signatureFilename))
        {
            using var fstr = File.OpenRead(signatureFilename);
            using var ms = new MemoryStream();
            fstr.CopyTo(ms);
            signature = ms.ToArray();
        }

        return GetSignInfo(ds, signature);
    }

    /// <summary>
    ///     Возвращает информацию о подписях
    /// </summary>
    /// <param name="signature">Буфер с содержимым файла подписи</param>
    /// <returns>Массив с информацией о подписях</returns>
    public SignInfo[] GetSignInfo(byte[] signature)
    {
        using var ms = new MemoryStream(signature);

        return GetSignInfo(ms, null);
    }

    public async Task<SignInfo[]> GetSignInfoAsync(byte[] signature, CancellationToken token = default)
    {
        await using var ms = new MemoryStream();
        await ms.WriteAsync(signature.AsMemory(0, signature.Length), token).ConfigureAwait(false);
        ms.Seek(0, SeekOrigin.Begin);

        return await GetSignInfoAsync(ms, null, token).ConfigureAwait(false);
    }

    /// <summary>
    ///     Возвращает информацию о подписях
    /// </summary>
    /// <param name="data">Буфер с данными</param>
    /// <param name="signature">Буфер с содержимым файла подписи</param>
    /// <returns>Массив с информацией о подписях</returns>
    public SignInfo[] GetSignInfo(byte[] data, byte[] signature)
    {
        using var ms = new MemoryStream(data);

        return GetSignInfo(ms, signature);
    }
}
