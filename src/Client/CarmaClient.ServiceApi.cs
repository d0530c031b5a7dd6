using System.Text;
using Briraria.Carma.Cryptography.Client.Converters;
using System.Text.Json.Nodes;
using System.Text.Json;

namespace Briraria.Carma.Cryptography.Client;

/// <summary>
/// Client for working with the carma service.
/// </summary>
public partial class CarmaClient : CarmaClientBase
{
    #region Connect Service
    /// <summary>
    /// Initialization. Carma client requires the carma service support for its work. 
    /// <para>If it's no possible to detect the presence of the service the exception will be thrown. Otherwise the service has been detected and the client is ready for work.</para> 
    /// </summary>
    /// <param name="initStr">Init string in the format "host:port$tokenBase64. EXAMPLE: 203.0.113.10:9001$&lt;tokenBase64&gt;".</param>
    /// <exception cref="Exception"></exception>
    public void Init(string initStr)
    {
        InitString = initStr;

        PingService(checkVersion: true, out string errorMessage);
        if (errorMessage.Length > 0) throw new Exception(errorMessage);
    }
    #endregion

    #region Show Sign data
    /// <summary>
    /// Method for showing a data signature.
    /// <para> For signed data for some reason there is a record that the data and signature are corrupted, but the signature is valid.</para>
    /// </summary>
    /// <param name="data">Signed data.</param>
    /// <param name="signature">Signature data</param>
    /// <exception cref="CryptographyException">If an error occurs on the side of the service, an exception will be thrown.</exception>
    public void ShowSign(Stream data, byte[]? signature = null)
    {
        dynamic request = GetRequestObjStream(caMode.mode_streamshowsign);
        if (signature != null)
            request.sendSignData = Convert.ToBase64String(signature);
        request.isAttached = signature == null || signature.Length == 0;
        RequestJsonBinStreamOutputData(request, data);
    }

    /// <summary>
    /// Method for showing several data signatures.
    /// <para> For signed data for some reason there is a record that the data and signature are corrupted, but the signature is valid.</para>
    /// </summary>
    /// <param name="data">Signed data.</param>
    /// <param name="signatures">Signatures data</param>
    /// <exception cref="CryptographyException">If an error occurs on the side of the service, an exception will be thrown.</exception>
    public void ShowSignMulty(Stream data, List<byte[]> signatures)
    {
        dynamic request = GetRequestObjStream(caMode.mode_streamshowsignMulty);
        var strsigns = new string[signatures.Count];
        for (int i = 0; i < strsigns.Length; i++)
        {
            strsigns[i] = Convert.ToBase64String(signatures[i]);
        }
        request.signatures = strsigns;
        request.isAttached = false;
        RequestJsonBinStreamOutputData(request, data);
    }
    #endregion

    #region Verify Issuer Signature
    /// <summary>
    /// Verify the signature provided by the issuer of the certificate for the certificate data
    /// </summary>
    /// <param name="certData">Certificate data.</param>
    /// <param name="issuerId">Issuer ID.</param>
    /// <param name="hashAlg">Hash function.
    /// <para> Optional parameter, with the default setting used for the given parameters of the data signature algorithm.</para></param>
    /// <returns>The result of the check</returns>
    /// <exception cref="CryptographyException">If an error occurs on the side of the service, an exception will be thrown.</exception>
    public VerifyResult VerifyCertificateSignature(byte[] certData, string issuerId, string? hashAlg = null)
    {
        return VerifyIssuerSignature(certData, issuerId, caMode.mode_verifyCertSignature, hashAlg);
    }

    /// <summary>
    /// Verify the signature provided by the issuer for CRL
    /// </summary>
    /// <param name="CrlData">CRL data.</param>
    /// <param name="issuerId">Issuer ID.</param>
    /// <param name="hashAlg">Hash function.
    /// <para> Optional parameter, with the default setting used for the given parameters of the data signature algorithm.</para></param>
    /// <returns>The result of the check</returns>
    /// <exception cref="CryptographyException">If an error occurs on the side of the service, an exception will be thrown.</exception>
    public VerifyResult VerifyCRLSignature(byte[] CrlData, string issuerId, string? hashAlg = null)
    {
        return VerifyIssuerSignature(CrlData, issuerId, caMode.mode_verifyCRLSignature, hashAlg);
    }

    /// <summary>
    /// Verify the signature of the certificate or CRL provided by the issuer
    /// </summary>
    private VerifyResult VerifyIssuerSignature(byte[] data, string issuerId, caMode mode, string? hashAlg = null)
    {
        dynamic request = GetRequestObj(mode, false);
        request.senderCertId = issuerId;
        request.isAttached = true;

        if (!string.IsNullOrEmpty(hashAlg))
            request.hashAlg = hashAlg;

        dynamic response = RequestJsonBin(request, data);


        JsonElement verifyResult = (JsonElement)response.GetProperty("verifyResult");
        return VerifyResult.ParseDictionary(SJsonConverter.ToDictionaryRecursive(verifyResult));
    }
    #endregion
    /// <summary>
    /// <para>Service API.</para> Deletes certificates from the temporary certificate store.
    /// <para>Optional functional. Designed to support library modules.</para>
    /// </summary>
    /// <param name="certId">Certificate ID. "*" in the case of a deletion all certificates</param>
    /// <exception cref="CryptographyException">If an error occurs on the side of the service, an exception will be thrown.</exception>
    public void DeleteCertFromTempStore(string certId)
    {
        dynamic request = GetRequestObj(caMode.mode_deleteCertFromTempStore, false);
        request.senderCertId = certId;
        RequestJson(request);
    }

    /// <summary>
    /// <para>Service API.</para> 
    /// Request an ASN.1 structure
    /// <para>Optional functional. Designed to support library modules.</para>
    /// </summary>
    /// <param name="data">Input data as ASN1 structure</param>
    /// <exception cref="CryptographyException">If an error occurs on the side of the service, an exception will be thrown.</exception>
    public byte[] GetAsn1Structure(byte[] data)
    {
        byte[]? responseData = null;
        dynamic request = GetRequestObj(caMode.mode_getAsn1Structure, false);
        RequestJsonBinOutputData(request, data, out responseData);
        return responseData!;
    }

    /// <summary>
    /// <para>Service API.</para> 
    /// The Method check the TimeStamp object for compliance with the standard.
    /// and returns detailed information. 
    /// <para>The principles of TimeStamp structure are defined in RFC 3161.</para> 
    /// </summary>
    /// <param name="timeStamp">TimeStamp as Base64 e.g. "MDwDAgEAMDcGCSqGSIb3DQEHAqAqMCgCAQECBgorBgEEAYHaRwECMBgwCgYGKoUDAgIJMAoGBiqFAwICFwIBAA=="..</param>
    /// <returns>Detailed information about timeStamp.</returns>
    /// <exception cref="TstInfoException">If an error occurs on the side of the service, the standard is violated or the structure is unrecognizable, an exception will be thrown.</exception>
    public TstInfo ChechEncapsulatesTimeStamp(byte[] timeStamp)
    {
        dynamic request = GetRequestObj(caMode.mode_checkEncapTSP, false);

        byte[] outSign = null!;
        RequestJsonBinOutputData(request, timeStamp, out outSign);

        using var doc = System.Text.Json.JsonDocument.Parse(Encoding.Unicode.GetString(outSign).TrimEnd('\0').Trim().Trim('\uFEFF'));
        return TstInfo.ParseDictionary(SJsonConverter.ToDictionaryRecursive(doc.RootElement));
    }

    /// <summary>
    /// <para>Service API.</para>  Get an detailed info of CMS structure.
    /// <para> This method returns an error if used with the parameters for suppressing checking all SignerInfo slaves</para>
    /// </summary>
    /// <param name="signedData">Signed data that we want to represent as CmsInfo.</param>
    /// <returns>Detailed info of <paramref name="signedData"/> in CmsInfo structure.</returns>
    /// <exception cref="CryptographyException">If an error occurs on the side of the service, an exception will be thrown.</exception>
    public CmsInfo GetSignCmsInfo(byte[] signedData)
    {
        dynamic request = GetRequestObjStream(caMode.mode_getSignCmsInfo);
        request.isAttached = true;

        dynamic response = RequestJsonBin(request, signedData);
        JsonElement cmsInfo = (JsonElement)response.GetProperty("CMSInfo");

        return CmsInfo.ParseDictionary(SJsonConverter.ToDictionaryRecursive(cmsInfo));
    }
}
