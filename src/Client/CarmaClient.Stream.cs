/*
 * Stream encryption and decryption for CarmaClient: each method builds a request object for a
 * stream mode, attaches its parameters and passes it, with the input stream, to
 * RequestJsonStreamOutputStreamAsync, returning that call's stream.
 */
namespace Briraria.Carma.Cryptography.Client;
using Briraria.Carma.Cryptography.Client.Helpers;

public partial class CarmaClient : CarmaClientBase
{

    /// <summary>
    /// The caller-supplied secret travels in the request's params entry.
    /// </summary>
    private async Task<Stream> DecryptStreamSimpleAsync(
        Stream encStream,
        byte[] secret,
        CancellationToken token)
    {
        // Both checks run before anything is sent.
        CryptoGuardsHelper.RequireNotEmptyIfSeekableStream(encStream, nameof(encStream));
        CryptoGuardsHelper.RequireSecret256(secret, nameof(secret));

        // Build request JSON
        var requestObj = GetRequestObj(caMode.mode_stream_decryptsimple, streamed: false);
        ((IDictionary<string, object?>)requestObj).Add("params", secret);

        // Send streaming JSON request
        return await this.RequestJsonStreamOutputStreamAsync(
            requestObj,
            encStream,
            token).ConfigureAwait(false);
    }


    public async Task<Stream> EncryptStreamAsync(
        string recipientCertId,
        Stream data,
        CancellationToken token)
    {
        var requestObj = GetRequestObjStream(caMode.mode_streammultyenc);
        // Set as a member of the request object; the decrypt path instead adds params through a
        // dictionary cast.
        requestObj.recipientCertId = recipientCertId;

        return await this.RequestJsonStreamOutputStreamAsync(
            requestObj,
            data,
            token).ConfigureAwait(false);
    }

}
