using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Briraria.Carma.Cryptography;
using Microsoft.AspNetCore.Builder;

namespace Security.Tests;

/// <summary>
/// The stand-in service started in-process on a free loopback port with a fresh store folder, and
/// certificates made for the tests: a CA in sscu/Root, a user with its key in sscu/My.
/// </summary>
public sealed class ServiceFixture : IAsyncLifetime
{
    public string StoreFolder { get; } = Directory.CreateTempSubdirectory("carma-store-").FullName;
    public WebApplication App { get; private set; }
    public string Url { get; private set; }
    public X509Certificate2 Ca { get; private set; }
    public X509Certificate2 User { get; private set; }

    public async Task InitializeAsync()
    {
        App = CarmaService.ServiceHost.Build(["--urls", "http://127.0.0.1:0", "--store", StoreFolder]);
        await App.StartAsync();
        Url = App.Urls.First();
        Ca = MakeCa("CN=Test CA, O=Security Tests");
        User = MakeUser("CN=Test User, O=Security Tests", Ca);
        AddToStore("Root", Ca, withKey: false);
        AddToStore("My", User, withKey: true);
    }

    public async Task DisposeAsync()
    {
        await App.StopAsync();
        Directory.Delete(StoreFolder, true);
    }

    public CarmaCryptoServiceContext NewContext() =>
        new CarmaCryptoServiceContext(Url, string.Empty, CarmaCryptoServiceLogMode.NO, string.Empty);

    public void AddToStore(string storeName, X509Certificate2 cert, bool withKey, string location = "sscu")
    {
        var folder = Path.Combine(StoreFolder, location, storeName);
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(Path.Combine(folder, cert.Thumbprint + (withKey ? ".pfx" : ".cer")),
            withKey ? cert.Export(X509ContentType.Pfx) : cert.RawData);
    }

    public static X509Certificate2 MakeCa(string subject, DateTimeOffset? notAfter = null)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), notAfter ?? DateTimeOffset.UtcNow.AddYears(1));
    }

    public static X509Certificate2 MakeUser(string subject, X509Certificate2 issuer, DateTimeOffset? notAfter = null)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(issuer, true, false));
        var serial = RandomNumberGenerator.GetBytes(8);
        serial[0] &= 0x7F;
        using var cert = request.Create(issuer, DateTimeOffset.UtcNow.AddDays(-1), notAfter ?? DateTimeOffset.UtcNow.AddMonths(6), serial);
        return cert.CopyWithPrivateKey(key);
    }
}

[CollectionDefinition("service")]
public class ServiceCollection : ICollectionFixture<ServiceFixture>;
