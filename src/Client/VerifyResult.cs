/*
 * Holds the numeric signature and certificate check codes with their text, filled from a
 * dictionary through SerializableHelper. A code of 0 counts as valid, and a signature code of
 * 16199 is reported as not checked.
 */
using Briraria.Carma.Cryptography.Client.Helpers;

namespace Briraria.Carma.Cryptography.Client;

public class VerifyResult
{
    private const int NO_ERROR = 0; // Подпись верна и имеет верную цепочку сертификата
    private const int NOVERIFY = 16199;

    public long SignatureVerifyResult { get; set; }  // Результат проверки подписи

    public string SignatureVerifyResultString { get; set; }  // Перевод статуса проверки подписи

    public long CertificateVerifyResult { get; set; }  // Результат проверки сертификата

    public string CertificateVerifyResultString { get; set; }  // Перевод статуса проверки сертификата

    public bool IsSignValid => SignatureVerifyResult == NO_ERROR;  // Подпись верна

    public bool IsCertValid => CertificateVerifyResult == NO_ERROR;  // Подпись имеет верную цепочку сертификата

    /// <summary>
    /// The certificate text is lowercased and prints as empty when null, so "Valid" and "Chain OK"
    /// give "Valid, chain ok".
    /// </summary>
    public override string ToString() => $"{SignatureVerifyResultString}, {CertificateVerifyResultString?.ToLower()}";

    /// <summary>
    /// NOVERIFY gives the error text. A zero signature code gives "DONE Valid", or "DONE Invalid "
    /// plus the certificate text, so codes 0 and 5 with "Revoked" give "DONE Invalid Revoked". Any
    /// other signature code gives "DONE Invalid".
    /// </summary>
    public string ToTechnicalResultString()
    {
        string result = string.Empty;
        if (SignatureVerifyResult != NOVERIFY)
        {
            result += "DONE ";

            if (SignatureVerifyResult == NO_ERROR)
                result += IsCertValid ? "Valid" : "Invalid " + CertificateVerifyResultString;
            else
                result += "Invalid";
        }
        else
            result = "ERROR Подпись не проверена";

        return result;
    }

    /// <summary>
    /// SerializableHelper also calls this method when VerifyResult appears as a nested property.
    /// </summary>
    public static VerifyResult? ParseDictionary(Dictionary<string, object>? dictionary)
        => SerializableHelper.ParseDictionary<VerifyResult>(dictionary);
}
