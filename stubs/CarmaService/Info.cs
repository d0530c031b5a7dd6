// Stand-in service: the info objects (CertInfo, AttrCertInfo) that several modes answer with.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CarmaService;

public static partial class Info
{
    /// <summary>
    /// CertInfo keys of a certificate, with its issuers up the chain as IssuerCert; validity from a
    /// chain check when needExtraction.
    /// </summary>
    public static Dictionary<string, object?> Cert(Service service, X509Certificate2 cert, bool needExtraction)
    {
        using var chain = service.BuildChain(cert);
        var status = Service.Flags(chain);
        var keyUsage = cert.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault()?.KeyUsages ?? X509KeyUsageFlags.None;
        var key = cert.PublicKey;
        return new Dictionary<string, object?>
        {
            ["CertId"] = Service.CertId(cert),
            ["Type"] = "X509",
            ["HasPrivateKey"] = cert.HasPrivateKey,
            ["ValidityNumber"] = needExtraction ? (int)status : Service.NotChecked,
            ["Validity"] = !needExtraction ? "Not checked" : status == X509ChainStatusFlags.NoError ? "Valid"
                : string.Join("; ", chain.ChainStatus.Select(s => s.StatusInformation.Trim())),
            ["Version"] = "V" + cert.Version,
            ["Serial"] = cert.SerialNumber,
            ["SignatureAlg"] = cert.SignatureAlgorithm.Value,
            ["PublicKeyAlg"] = $"{key.Oid.Value} ({key.Oid.FriendlyName})",
            ["PublicKey"] = Convert.ToHexString(key.EncodedKeyValue.RawData),
            ["PublicKeyParams"] = Convert.ToHexString(key.EncodedParameters.RawData),
            ["PublicKeyHashAlgs"] = string.Join("\r\n", KeyHashAlgs(cert).Select(h => $"{HashOid(h)} ({h.Name!.ToLowerInvariant()})")),
            ["KeyUsage"] = (long)keyUsage,
            ["KeyUsageStr"] = keyUsage == X509KeyUsageFlags.None ? "" : keyUsage.ToString().Replace(", ", ";"),
            ["Issuer"] = cert.Issuer,
            ["Description"] = cert.Subject,
            ["X500Description"] = cert.SubjectName.Name,
            ["X500NameIssuer"] = cert.IssuerName.Name,
            ["OIDIssuer"] = OidText(cert.IssuerName),
            ["OIDDescription"] = OidText(cert.SubjectName),
            ["SubjectTags"] = Tags(cert.SubjectName),
            ["IssuerTags"] = Tags(cert.IssuerName),
            ["ValidFromUTC"] = cert.NotBefore.ToUniversalTime(),
            ["ValidToUTC"] = cert.NotAfter.ToUniversalTime(),
            ["Extensions"] = cert.Extensions.Select(e => new Dictionary<string, object?>
            {
                ["OidValue"] = e.Oid?.Value,
                ["OidFriendlyName"] = e.Oid?.FriendlyName,
                ["RawData"] = e.RawData,
                ["FormattedData"] = e.Format(false),
            }).ToArray(),
            ["RawData"] = cert.RawData,
            ["IssuerCert"] = chain.ChainElements.Count > 1 ? Cert(service, chain.ChainElements[1].Certificate, needExtraction) : null,
        };
    }

    /// <summary>The hash algorithms for the certificate's key, its default first.</summary>
    public static HashAlgorithmName[] KeyHashAlgs(X509Certificate2 cert)
    {
        int bits = cert.GetECDsaPublicKey() is { } ec ? ec.KeySize : 256;
        var first = bits > 384 ? HashAlgorithmName.SHA512 : bits > 256 ? HashAlgorithmName.SHA384 : HashAlgorithmName.SHA256;
        return new[] { first, HashAlgorithmName.SHA256, HashAlgorithmName.SHA384, HashAlgorithmName.SHA512, HashAlgorithmName.SHA1 }.Distinct().ToArray();
    }

    public static string HashOid(HashAlgorithmName name) => name.Name switch
    {
        "SHA1" => "1.3.14.3.2.26",
        "SHA256" => "2.16.840.1.101.3.4.2.1",
        "SHA384" => "2.16.840.1.101.3.4.2.2",
        "SHA512" => "2.16.840.1.101.3.4.2.3",
        "MD5" => "1.2.840.113549.2.5",
        _ => throw new StatusException("ERROR unsupported hash algorithm " + name.Name),
    };

    /// <summary>The (OID, value) pairs of a name, most specific first as in its text form.</summary>
    private static IEnumerable<(string oid, string value)> Rdns(X500DistinguishedName name) =>
        name.EnumerateRelativeDistinguishedNames(reversed: true)
            .Where(r => !r.HasMultipleElements)
            .Select(r => (r.GetSingleElementType().Value!, r.GetSingleElementValue() ?? ""));

    /// <summary>"2.5.4.3=…,2.5.4.10=…", a value with a comma in quotes.</summary>
    public static string OidText(X500DistinguishedName name) =>
        string.Join(",", Rdns(name).Select(p => $"{p.oid}={(p.value.Contains(',') ? $"\"{p.value}\"" : p.value)}"));

    /// <summary>"CN=…\r\nO=…", each short name once.</summary>
    private static string Tags(X500DistinguishedName name) =>
        string.Join("\r\n", Rdns(name).Select(p => (tag: new Oid(p.oid).FriendlyName ?? p.oid, p.value)).DistinctBy(p => p.tag).Select(p => $"{p.tag}={p.value}"));
}
