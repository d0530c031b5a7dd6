// Stand-in service: the SignInfo and VerifyResult objects of the signing modes.
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace CarmaService;

public static partial class Info
{
    /// <summary>VerifyResult keys: signature result (0 valid, else the failure code) and chain flags.</summary>
    public static Dictionary<string, object?> Verify(long signatureResult, string? error, int chainStatus) => new()
    {
        ["SignatureVerifyResult"] = signatureResult,
        ["SignatureVerifyResultString"] = signatureResult == 0 ? "Signature is valid" : signatureResult == Service.NotChecked ? "Signature is not checked" : "Signature is invalid: " + error,
        ["CertificateVerifyResult"] = chainStatus,
        ["CertificateVerifyResultString"] = chainStatus == 0 ? "Certificate is valid" : chainStatus == Service.NotChecked ? "Certificate is not checked"
            : "Certificate is invalid: " + (X509ChainStatusFlags)chainStatus,
    };

    /// <summary>
    /// SignInfo keys of a signer, with its counter-signers as CoSigners and a time-stamp token as an
    /// extension. plain: the shape System.Text.Json reads into SignInfo (mode_decode).
    /// </summary>
    public static Dictionary<string, object?> Sign(Request r, SignerInfo si, X509Certificate2Collection pool, bool attached, bool plain)
    {
        var cert = Signing.Cert(si, pool);
        var attributes = si.SignedAttributes.Cast<CryptographicAttributeObject>().SelectMany(a => a.Values.Cast<AsnEncodedData>()).ToArray();
        var tokens = si.UnsignedAttributes.Cast<CryptographicAttributeObject>().Where(a => a.Oid.Value == Signing.TstOid)
            .SelectMany(a => a.Values.Cast<AsnEncodedData>()).Select(v => Tst(v.RawData)).ToArray();
        var attrCert = Signing.AttrCert(si);
        object? OidOf(string? value) => plain ? new { Value = value } : value;
        var info = new Dictionary<string, object?>
        {
            ["SignId"] = Signing.SignId(si),
            ["Comment"] = attributes.OfType<Pkcs9DocumentDescription>().FirstOrDefault()?.DocumentDescription,
            ["Uri"] = attributes.OfType<Pkcs9DocumentName>().FirstOrDefault()?.DocumentName,
            ["SignTimeUTC"] = Signing.SignTime(si),
            ["SignAlg"] = OidOf(si.SignatureAlgorithm.Value),
            ["HashAlg"] = OidOf(si.DigestAlgorithm.Value),
            ["IsAttached"] = attached,
            [plain ? "VerifyResult" : "VerifyResultEx"] = Signing.Verify(r, si, pool),
            ["SignCert"] = cert == null ? null : plain
                ? new { CertId = Service.CertId(cert), Serial = cert.SerialNumber, cert.Subject, cert.Issuer, cert.HasPrivateKey, ValidFromUTC = cert.NotBefore.ToUniversalTime(), ValidToUTC = cert.NotAfter.ToUniversalTime(), cert.RawData }
                : Cert(r.Service, cert, false), // the chain is checked once, in the verify result
            ["AttrCert"] = attrCert == null || plain ? null : AttrCert(attrCert),
            ["CoSigners"] = Signing.Ordered(si.CounterSignerInfos).Select(c => Sign(r, c, pool, attached, plain)).ToArray(),
            ["Extensions"] = tokens.Select(t =>
            {
                var text = string.Join(";", t.Select(p => $"{(p.Key == "HashAlgorithm" ? "HashAlg" : p.Key)}={p.Value}"));
                var data = Convert.ToBase64String(Encoding.Unicode.GetBytes(text));
                return plain
                    ? (object)new { OID = Signing.TstOid, Data = data, IntrepetedString = text, Name = "Signature time-stamp token" }
                    : new Dictionary<string, object?> { ["ExtensionOID"] = Signing.TstOid, ["ExtensionInterpretedData"] = data, ["ExtensionInterpretedString"] = text, ["ExtensionName"] = "Signature time-stamp token" };
            }).ToArray(),
            ["TstInfo"] = plain && tokens.Length > 0 ? tokens[0].Where(p => p.Key != "UtcTime").ToDictionary(p => p.Key, p => (object?)p.Value)
                .Append(new("TimeStampUTC", DateTime.Parse(tokens[0]["UtcTime"], null, System.Globalization.DateTimeStyles.AdjustToUniversal))).ToDictionary() : null,
        };
        // the parsers read every key they are given: leave out what is not there
        return info.Where(p => p.Value != null).ToDictionary();
    }
}
