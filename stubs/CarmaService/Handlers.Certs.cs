// Stand-in service: certificate modes (info, temp store, parse, import, show) and hashing.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace CarmaService;

public static partial class Handlers
{
    public static Answer mode_getcert(Request r) =>
        new() { ["fileData"] = r.Service.FindCert(r, r.Str("senderCertId")).RawData };

    public static Answer mode_getcertinfo2(Request r) =>
        new() { ["certInfo"] = Info.Cert(r.Service, r.Service.FindCert(r, r.Str("senderCertId")), r.Bool("needExtraction")) };

    public static Answer mode_getcertinfo2multy(Request r) => new()
    {
        ["certInfos"] = (r.Str("senderCertId") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Select(id => Info.Cert(r.Service, r.Service.FindCert(r, id.Trim()), r.Bool("needExtraction"))).ToArray()
    };

    public static Answer mode_setcert2(Request r) => ToTempStore(r, LoadCerts(r.Data, null));

    public static Answer mode_setcertpk(Request r) =>
        ToTempStore(r, LoadCerts(r.Data, r.Bytes("params") is { } p ? Encoding.UTF8.GetString(p) : null));

    public static Answer mode_parsecert(Request r) =>
        new() { ["certInfos"] = LoadCerts(r.Data, null).Select(c => Info.Cert(r.Service, c, false)).ToArray() };

    public static Answer mode_parseCertDefaultDnFormat(Request r) => mode_parsecert(r);

    public static Answer mode_deleteCertFromTempStore(Request r)
    {
        var id = r.Str("senderCertId") ?? "";
        if (id == "*")
            r.Service.TempStore.Clear();
        else if (!r.Service.TempStore.TryRemove(id, out _))
            throw new NeedCert(id);
        return new();
    }

    /// <summary>A zip of certificates and password-less PFX files, all put into the temp store.</summary>
    public static Answer mode_import(Request r)
    {
        using var zip = new ZipArchive(new MemoryStream(r.Data), ZipArchiveMode.Read);
        var certs = new List<X509Certificate2>();
        foreach (var entry in zip.Entries.Where(e => e.Length > 0))
        {
            using var bytes = new MemoryStream();
            using (var s = entry.Open())
                s.CopyTo(bytes);
            certs.AddRange(LoadCerts(bytes.ToArray(), null));
        }
        foreach (var cert in certs)
            r.Service.TempStore[Service.CertId(cert)] = cert;
        return new() { ["certificates"] = certs.Select(Service.CertId).ToArray() };
    }

    /// <summary>The real service opens a window; the stand-in prints the certificate on its console.</summary>
    public static Answer mode_showcert(Request r)
    {
        Console.WriteLine(r.Service.FindCert(r, r.Str("senderCertId")).ToString(false));
        return new();
    }

    public static Answer mode_streamhash(Request r)
    {
        var alg = r.Str("hashAlg");
        var name = string.IsNullOrEmpty(alg)
            ? Info.KeyHashAlgs(r.Service.FindCert(r, r.Str("senderCertId") ?? throw new StatusException("ERROR hashAlg or senderCertId is missing")))[0]
            : HashName(alg);
        return new() { Output = CryptographicOperations.HashData(name, r.Data) };
    }

    /// <summary>A hash algorithm given as an xmldsig/xmlenc URL, an OID or a name ("SHA256", "sha-256").</summary>
    public static HashAlgorithmName HashName(string alg)
    {
        if (HashAlgorithmName.TryFromOid(alg, out var byOid))
            return byOid;
        var name = (alg.Contains(':') ? alg[(alg.LastIndexOfAny(['#', ':']) + 1)..] : alg).Replace("-", "").ToUpperInvariant();
        return name is "SHA1" or "SHA256" or "SHA384" or "SHA512" or "MD5"
            ? new HashAlgorithmName(name)
            : throw new StatusException("ERROR unsupported hash algorithm " + alg);
    }

    /// <summary>One certificate (DER or PEM), else the certificates of a PFX with the password.</summary>
    private static X509Certificate2[] LoadCerts(byte[] data, string? password)
    {
        if (X509Certificate2.GetCertContentType(data) != X509ContentType.Pkcs12)
            return [X509CertificateLoader.LoadCertificate(data)];
        try
        {
            return X509CertificateLoader.LoadPkcs12Collection(data, password, X509KeyStorageFlags.Exportable).ToArray();
        }
        catch (CryptographicException e)
        {
            throw new StatusException("ERROR cannot open the PFX: " + e.Message);
        }
    }

    private static Answer ToTempStore(Request r, X509Certificate2[] certs)
    {
        foreach (var cert in certs)
            r.Service.TempStore[Service.CertId(cert)] = cert;
        return new() { ["certInfos"] = certs.Select(c => Info.Cert(r.Service, c, r.Bool("needExtraction"))).ToArray() };
    }
}
