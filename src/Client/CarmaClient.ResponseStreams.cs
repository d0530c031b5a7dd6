/*
 * Builds dynamic stream-mode requests for signing and for envelope encryption. Each one is sent,
 * together with the caller's data stream, through RequestJsonStreamOutputStreamAsync, and the
 * stream that call yields is returned.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Briraria.Carma.Cryptography.Client;

public partial class CarmaClient : CarmaClientBase
{
    public async Task<Stream> ProduceSignatureResponseStreamAsync(Stream data, bool isAttached, byte[]? signature, string cert, string? comment, string? uri, CertInclude certInclude, CancellationToken token)
    {
        dynamic request = GetRequestObjStream(caMode.mode_streamsign);
        request.certInclude = certInclude;
        request.isAttached = isAttached;

        // A signature is sent as Base64 only for detached requests. With isAttached true, or with
        // a null or empty array, no sendSignData field is added.
        if (!isAttached && signature is { Length: > 0 })
        {
            request.sendSignData = Convert.ToBase64String(signature);
        }

        request.senderCertId = cert;

        if (!string.IsNullOrEmpty(comment))
            request.comment = comment;
        if (!string.IsNullOrEmpty(uri))
            request.uri = uri;

        return await RequestJsonStreamOutputStreamAsync(request, data, token).ConfigureAwait(false);
    }

    public async Task<Stream> ProduceEncryptResponseStreamAsync(string certId, byte[] attrCert, Stream data, CancellationToken token)
    {
        dynamic request = GetRequestObjStream(caMode.mode_streamenvelope);

        request.comment = "encrypt";
        request.encryptCertId = certId;
        // attrCert must be non-null, because Convert.ToBase64String throws ArgumentNullException
        // on null.
        request.recipientAttrCerts = Convert.ToBase64String(attrCert);

        return await RequestJsonStreamOutputStreamAsync(request, data, token);
    }
}
