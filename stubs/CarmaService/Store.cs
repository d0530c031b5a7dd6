// Stand-in service: the store folder (<root>/<location>/<name>/<certId>.cer|.pfx), the temp store
// in memory, and the chain check.
using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;
using Briraria.Carma.Cryptography.Client;

namespace CarmaService;

public sealed partial class Service
{
    /// <summary>Certificates brought in by mode_setcert2, mode_setcertpk and mode_import, by certId.</summary>
    public ConcurrentDictionary<string, X509Certificate2> TempStore { get; } = new(StringComparer.OrdinalIgnoreCase);

    public string StoreFolder(CarmaStoreNameAddress store) => Folder(store.location, store.address ?? "", store.name);

    /// <summary>The folder under Root of these names; store names are not case-sensitive.</summary>
    public string Folder(params string[] names) =>
        names.Where(n => n.Length > 0).Aggregate(Root, (folder, name) =>
            (Directory.Exists(folder) ? Directory.EnumerateDirectories(folder).FirstOrDefault(d => Path.GetFileName(d).Equals(name, StringComparison.OrdinalIgnoreCase)) : null)
            ?? Path.Combine(folder, name));

    public static string CertId(X509Certificate2 cert) => cert.Thumbprint.ToUpperInvariant();

    public static X509Certificate2 LoadFile(string path) =>
        path.EndsWith(".pfx", StringComparison.OrdinalIgnoreCase)
            ? X509CertificateLoader.LoadPkcs12FromFile(path, null, X509KeyStorageFlags.Exportable)
            : X509CertificateLoader.LoadCertificateFromFile(path);

    private static bool IsCertFile(string path) =>
        path.EndsWith(".cer", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".pfx", StringComparison.OrdinalIgnoreCase);

    public static IEnumerable<string> CertFiles(string folder) =>
        Directory.Exists(folder) ? Directory.EnumerateFiles(folder).Where(IsCertFile).Order() : [];

    /// <summary>The certificate of certId in the request's current stores, then in the temp store.</summary>
    public X509Certificate2 FindCert(Request request, string? certId) =>
        TryFindCert(request, certId) ?? throw new NeedCert(certId ?? "");

    public X509Certificate2? TryFindCert(Request request, string? certId)
    {
        if (string.IsNullOrEmpty(certId))
            return null;
        foreach (var store in request.Stores)
        {
            var files = CertFiles(StoreFolder(store)).Where(f => Path.GetFileNameWithoutExtension(f).Equals(certId, StringComparison.OrdinalIgnoreCase));
            // a .pfx (with the key) wins over a .cer of the same certificate
            if (files.OrderByDescending(f => f.EndsWith(".pfx", StringComparison.OrdinalIgnoreCase)).FirstOrDefault() is { } file)
                return LoadFile(file);
        }
        return TempStore.TryGetValue(certId, out var cert) ? cert : null;
    }

    /// <summary>Every certificate of every store folder, each with the name of its store.</summary>
    public IEnumerable<(string storeName, X509Certificate2 cert)> AllStoreCerts() =>
        Directory.Exists(Root)
            ? Directory.EnumerateFiles(Root, "*", SearchOption.AllDirectories).Where(IsCertFile)
                .Select(f => (Path.GetFileName(Path.GetDirectoryName(f))!, LoadFile(f)))
            : [];

    /// <summary>Every certificate of the store folders and the temp store.</summary>
    public IEnumerable<X509Certificate2> KnownCerts() => AllStoreCerts().Select(s => s.cert).Concat(TempStore.Values);

    /// <summary>
    /// Builds the chain with the Root stores' certificates as the only trust anchors and all other
    /// certificates as helpers, no revocation check.
    /// </summary>
    public X509Chain BuildChain(X509Certificate2 cert)
    {
        var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        foreach (var (storeName, c) in AllStoreCerts())
            (storeName.Equals("Root", StringComparison.OrdinalIgnoreCase) ? chain.ChainPolicy.CustomTrustStore : chain.ChainPolicy.ExtraStore).Add(c);
        chain.ChainPolicy.ExtraStore.AddRange(TempStore.Values.ToArray());
        chain.Build(cert);
        return chain;
    }

    /// <summary>The OR of the chain status flags (0 for a valid chain).</summary>
    public int ChainStatus(X509Certificate2 cert)
    {
        using var chain = BuildChain(cert);
        return (int)Flags(chain);
    }

    public static X509ChainStatusFlags Flags(X509Chain chain) =>
        chain.ChainStatus.Aggregate(X509ChainStatusFlags.NoError, (all, s) => all | s.Status);

    /// <summary>Value reported when no chain check was asked for.</summary>
    public const int NotChecked = 16199;
}
