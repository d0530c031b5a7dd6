/*
 * Checks that the service is new enough, and lists stores and certificates. CheckVersionAsync
 * sends a GET to the service URL under its own timeout. It reads carmaVersion from the JSON reply
 * and compares it with MinimumRequiredVersion, and any failure reaches the caller as
 * CarmaServiceException. The listing methods come in synchronous and asynchronous pairs that build
 * the same request and read a string array from the stores or certificates property.
 */
using Briraria.Carma.Cryptography.Client.CarmaRequest;
using System.Text.Json;

namespace Briraria.Carma.Cryptography.Client;

public partial class CarmaClient : CarmaClientBase
{
    /// <summary>
    /// Проверка совместимости клиента с версией сервиса КАРМА
    /// </summary>
    public async Task CheckVersionAsync(CancellationToken token = default)
    {
        // Cancellation becomes the timeout message. Any other exception, including the version
        // mismatch thrown below, keeps only its message. Cancelling the caller's token while the
        // body is read is also reported as a timeout.
        try
        {
            await using var req = CarmaRequest.CarmaRequest.Create(_url, _accessToken);
            req.Method = "GET";

            // This token limits only sending and getting the response stream; the caller's token
            // is used only while reading the body.
            using var timeout = new CancellationTokenSource(TimeSpan.FromMilliseconds(PingRequestTimeoutMs));

            await using var responseStream = await req.GetResponseStreamAsync(timeout.Token).ConfigureAwait(false);
            using var streamReader = new StreamReader(responseStream);

            dynamic result = JsonSerializer.Deserialize<dynamic>(await streamReader.ReadToEndAsync(token).ConfigureAwait(false));

            var serviceVersionStr = result.GetProperty("carmaVersion").GetString();

            // Version compares component by component: if the minimum were 2.10 and the service
            // reported 2.9, this throws. A malformed version string also throws and ends as
            // CarmaServiceException.
            if (Version.Parse(MinimumRequiredVersion) > Version.Parse(serviceVersionStr))
                throw new Exception(string.Format("Клиент не поддерживает версию сервиса КАРМА ({0}). Необходима версия не ниже {1}", serviceVersionStr, MinimumRequiredVersion));
        }
        catch (OperationCanceledException)
        {
            throw new CarmaServiceException($"Ошибка Ping: превышено время ожидания ({PingRequestTimeoutMs} мс)");
        }
        catch (Exception ex)
        {
            throw new CarmaServiceException(ex.Message);
        }
    }

    /// <summary>
    /// Перечень доступных хранилищ
    /// </summary>
    /// <param name="location">Расположение</param>
    /// <param name="address">Путь/Диск</param>
    public string[] EnumStores(string location, string address)
    {
        dynamic req = GetRequestObj(caMode.mode_enumstore);
        // The anonymous object uses the same lowercase member names as CarmaStoreNameAddress, with
        // name left empty.
        req.storeAddress = new { location, address, name = "" };
        var res = RequestJson(req);
        return JsonSerializer.Deserialize<string[]>(res.GetProperty("stores").GetRawText());
    }

    /// <summary>
    /// Перечень доступных хранилищ
    /// </summary>
    /// <param name="location">Расположение</param>
    /// <param name="address">Путь/Диск</param>
    public async Task<string[]> EnumStoresAsync(string location, string address, CancellationToken token = default)
    {
        dynamic req = GetRequestObj(caMode.mode_enumstore);
        req.storeAddress = new { location, address, name = "" };
        var res = await RequestJsonAsync(req, token);
        return JsonSerializer.Deserialize<string[]>(res.GetProperty("stores").GetRawText());
    }

    /// <summary>
    /// Перечень доступных сертификатов
    /// </summary>
    /// <param name="storeAddress">Путь к ключевому контейнеру</param>
    public string[] EnumCertificates(CarmaStoreNameAddress storeAddress)
    {
        dynamic req = GetRequestObj(caMode.mode_enumcert);
        req.storeAddress = storeAddress;
        var res = RequestJson(req);
        return JsonSerializer.Deserialize<string[]>(res.GetProperty("certificates").GetRawText());
    }

    /// <summary>
    /// Перечень доступных сертификатов
    /// </summary>
    /// <param name="storeAddress">Путь к ключевому контейнеру</param>
    public async Task<string[]> EnumCertificatesAsync(CarmaStoreNameAddress storeAddress, CancellationToken token = default)
    {
        dynamic req = GetRequestObj(caMode.mode_enumcert);
        req.storeAddress = storeAddress;
        var res = await RequestJsonAsync(req, token);
        return JsonSerializer.Deserialize<string[]>(res.GetProperty("certificates").GetRawText());
    }
}
