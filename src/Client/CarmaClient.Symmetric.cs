/*
 * Wraps service calls that send binary data: reading the details of enveloped CMS data, listing
 * certificates, and symmetric encryption and decryption with a secret. Each method builds a
 * request object for one caMode and hands it to a request helper. The JSON reply is then either
 * converted into dictionaries for a result type to parse, or the method returns the output stream.
 * All four symmetric overloads go through RequestData, which puts the secret into the request's
 * params member.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using Briraria.Carma.Cryptography.Client.Converters;

namespace Briraria.Carma.Cryptography.Client;

public partial class CarmaClient : CarmaClientBase
{
    /// <summary>
    /// Blocks until the reply arrives; the CMSInfo property is converted into a dictionary by
    /// SJsonConverter before CmsInfo parses it.
    /// </summary>
    public CmsInfo GetEncCmsInfo(byte[] envelopedData)
    {
        var reqObj = GetRequestObj(caMode.mode_getEncCmsInfo);
        
        var responseObj = RequestJsonBin(reqObj, envelopedData);
        
        var dict = SJsonConverter.ToDictionaryRecursive((JsonElement)responseObj.GetProperty("CMSInfo"));
        
        return CmsInfo.ParseDictionary(dict);
    }

    /// <summary>
    /// Deserializing into object[] yields a JsonElement for each array item, which is why each one
    /// is cast before conversion to a dictionary.
    /// </summary>
    public async Task<CertInfo[]> GetCertificatesAsync(caMode mode, byte[] cert = null, CancellationToken token = default)
    {
        var reqObj = GetRequestObj(mode);
        var responseObj = await RequestJsonBinAsync(reqObj, cert, token).ConfigureAwait(false);
        object[] arrObj = JsonSerializer.Deserialize<object[]>(responseObj.GetProperty("certInfos").GetRawText());
        return arrObj.Select(p => CertInfo.ParseDictionary(SJsonConverter.ToDictionaryRecursive((JsonElement)p))).ToArray();
    }
    
    public async Task<Stream> EncryptSymmetricAsync(Stream dataStream, byte[] secret, CancellationToken token = default)
    {
        return await RequestData(caMode.mode_encSimmetric, 
            dataStream, secret, 
            null,
            token);
    }
    
    public async Task<Stream> EncryptSymmetricAsync(byte[] data, byte[] secret, CancellationToken token = default)
    {
        return await RequestData(caMode.mode_encSimmetric, 
            data, secret,
            null,
            token);
    }

    public async Task<Stream> DecryptSymmetricAsync(Stream encStream, byte[] secret, CancellationToken token = default)
    {
        return await RequestData(caMode.mode_decSimmetric,
            encStream, secret, 
            null,
            token);
    }
    
    public async Task<Stream> DecryptSymmetricAsync(byte[] encData, byte[] secret, CancellationToken token = default)
    {
        return await RequestData(caMode.mode_decSimmetric,
            encData, secret,
            null,
            token);
    }


    /// <summary>
    /// A Stream is passed through as is; any other value is cast to byte[] and wrapped in a
    /// MemoryStream, so a value of another type throws InvalidCastException.
    /// </summary>
    private async Task<Stream> RequestData(caMode mode, object data, byte[] secret, object? options, CancellationToken token)
    {
        // dynamic lets the secret be attached as a member named params, escaped with @ because
        // params is a C# keyword.
        dynamic request = GetRequestObj(mode);
        request.@params = secret;
        return await RequestJsonStreamOutputStreamAsync(request, data as Stream ?? new MemoryStream((byte[])data), token);
    }
}
