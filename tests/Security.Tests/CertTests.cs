using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using Briraria.Carma.Cryptography;
using Briraria.Carma.Cryptography.Client;
using Briraria.Carma.Cryptography.PKI;
using Briraria.Carma.Cryptography.Xml;

namespace Security.Tests;

/// <summary>
/// Classes in the "service" collection share one ServiceFixture instance, passed in through the
/// constructor, and xUnit does not run them in parallel with each other.
/// </summary>
[Collection("service")]
public class CertTests(ServiceFixture service)
{
    /// <summary>A P-384 certificate with its key, self-signed (a CA) or issued by issuer; quicker to make than RSA.</summary>
    private static X509Certificate2 Make(string subject, X509Certificate2 issuer = null, double hoursValid = 24 * 30)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP384);
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA384);
        // Only a self-signed certificate gets the CA flag; the extension is marked critical.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(issuer == null, false, 0, true));
        // A self-signed certificate is signed with its own key; otherwise the issuer's private key
        // signs it, RSA with PKCS#1 padding if the issuer has one, else the issuer's ECDSA key, so
        // the issuer must carry a private key.
        var generator = issuer == null ? X509SignatureGenerator.CreateForECDsa(key)
            : issuer.GetRSAPrivateKey() is { } rsa ? X509SignatureGenerator.CreateForRSA(rsa, RSASignaturePadding.Pkcs1)
            : X509SignatureGenerator.CreateForECDsa(issuer.GetECDsaPrivateKey());
        var serial = RandomNumberGenerator.GetBytes(8);
        // Clearing the top bit keeps the 8-byte serial positive as a DER integer.
        serial[0] &= 0x7F;
        // NotBefore is a day back. A negative hoursValid puts NotAfter in the past, so for example
        // -1 gives a certificate that expired an hour ago. The issuer name is taken from the
        // issuer's subject so that chain building can link the two.
        using var cert = request.Create(issuer?.SubjectName ?? request.SubjectName, generator, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddHours(hoursValid), serial);
        // Create gives a certificate without a private key, so the key is attached here before it
        // is returned.
        return cert.CopyWithPrivateKey(key);
    }

    private CarmaClient Client(params string[] stores)
    {
        var client = service.NewContext().CarmaClient;
        // Every name becomes a current store under the "sscu" location; with no names the client
        // has no current stores at all.
        client.SetStores(stores.Select(s => new CarmaStoreNameAddress("sscu", s)).ToArray());
        return client;
    }

    [Fact]
    public async Task Certificate_info_is_read_by_id()
    {
        var client = Client("Root");
        var user = service.User;
        var info = client.GetCertInfo(user.Thumbprint);
        // The user certificate is looked up in the Root store context and must match its
        // thumbprint, subject, issuer, serial and version 3.
        Assert.Equal((user.Thumbprint, user.Subject, user.Issuer, user.SerialNumber, 3), (info.CertId, info.Subject, info.Issuer, info.Serial, info.Version));
        Assert.Equal(user.NotBefore.ToUniversalTime(), info.ValidFromUTC);
        Assert.Equal(user.NotAfter.ToUniversalTime(), info.ValidToUTC);
        Assert.Equal((long)(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment), info.KeyUsage);
        Assert.Equal(["DigitalSignature", "KeyEncipherment"], info.KeyUsageArray.Order());
        Assert.Equal(user.PublicKey.EncodedKeyValue.RawData, info.PublicKey.EncodedKeyValue.RawData);
        // The user key is RSA, which the service's KeyHashAlgs treats as 256 bits, so SHA-256
        // (2.16.840.1.101.3.4.2.1) is listed first.
        Assert.Equal("2.16.840.1.101.3.4.2.1", info.HashAlgs[0].Value);
        Assert.Equal(user.Extensions.Select(e => e.Oid.Value), info.Extensions.Select(e => e.OidValue));
        Assert.Equal("Test User", info.SubjectTags["CN"]);
        Assert.Equal("Security Tests", info.OIDIssuer["2.5.4.10"]);
        Assert.True(info.HasPrivateKey);
        // The chain ends in the fixture CA, which counts as trusted, so no status flag is set.
        Assert.Equal(X509ChainStatusFlags.NoError, info.ValidityStatus);
        Assert.Equal(service.Ca.Thumbprint, info.IssuerCert.CertId);
        Assert.False(info.IssuerCert.HasPrivateKey);
        // a version sent as a JSON number
        Assert.Equal(3, CertInfo.ParseDictionary(new() { ["Version"] = 3L, ["ValidFromUTC"] = "2025-01-01T00:00:00Z", ["ValidToUTC"] = "2026-01-01T00:00:00Z" }).Version);

        string[] ids = [user.Thumbprint, service.Ca.Thumbprint];
        // Both the sync and the async multi-certificate calls return their results in the order of
        // the ids asked for.
        Assert.Equal(ids, client.GetCertInfoMulty(ids).Select(i => i.CertId));
        Assert.Equal(ids, (await client.GetCertsInfoAsync(ids, true, default)).Select(i => i.CertId));
        // An unknown id gives NeedCertException carrying exactly the id that was asked for.
        Assert.Equal("00", Assert.Throws<NeedCertException>(() => client.GetCertInfo("00")).NeedCertId);
        // Without current stores the same CA lookup fails with NeedCertException.
        Assert.Throws<NeedCertException>(() => Client().GetCertInfo(service.Ca.Thumbprint));
    }

    [Fact]
    public void Certificate_from_a_store_gives_its_properties_thumbprint_and_chain()
    {
        var context = service.NewContext();
        var cert = new CarmaX509Certificate(service.User.Thumbprint, new CarmaX509Store("My", "", CarmaStoreLocation.CurrentUser, context), context);
        Assert.Equal(service.User.Subject, cert.Subject);
        Assert.Equal(service.User.SubjectName.Name, cert.SubjectName.Name);
        // The CA is self-signed, so its subject text is the user certificate's issuer name.
        Assert.Equal(service.Ca.Subject, cert.IssuerName.Name);
        Assert.Equal(service.User.SerialNumber, cert.SerialNumber);
        Assert.Equal(service.User.NotAfter, cert.NotAfter);
        Assert.Equal(service.User.Extensions.Select(e => e.RawData), cert.Extensions.Select(e => e.RawData));
        Assert.True(cert.HasPrivateKey);
        Assert.True(cert.IsValid);
        Assert.Equal(service.User.RawData, cert.RawData);
        Assert.Equal(service.User.Thumbprint, cert.Thumbprint);
        // The certificate hash is the SHA-1 digest of the DER bytes, the same value the thumbprint
        // is built from.
        Assert.Equal(SHA1.HashData(service.User.RawData), cert.GetCertHash());

        var chain = new CarmaX509Chain();
        Assert.True(chain.Build(cert));
        // The chain lists its elements from the user certificate up to the CA.
        Assert.Equal([service.User.Thumbprint, service.Ca.Thumbprint], chain.ChainElements.Select(e => e.Certificate.CertID));
    }

    [Fact]
    public void Untrusted_or_expired_certificates_are_not_valid()
    {
        var context = service.NewContext();
        // This CA is self-signed but kept out of the Root store, so its chain ends in an untrusted
        // root.
        var otherCa = Make("CN=Untrusted CA");
        var untrusted = Make("CN=Untrusted User", otherCa);
        // Issued by the trusted CA but with hoursValid -1, so its only fault is the expired
        // validity period.
        var expired = Make("CN=Expired User", service.Ca, -1);
        foreach (var c in new[] { otherCa, untrusted, expired })
            service.AddToStore("CertTests", c, withKey: false, location: "ssu");
        var store = new CarmaX509Store("CertTests", "", CarmaStoreLocation.Users, context);

        var cert = new CarmaX509Certificate(untrusted.Thumbprint, store, context);
        Assert.False(cert.IsValid);
        // HasFlag is used because ValidityStatus is the OR of all the chain's flags, so other
        // flags may be set as well.
        Assert.True(cert.ValidityStatus.HasFlag(X509ChainStatusFlags.UntrustedRoot));
        cert = new CarmaX509Certificate(expired.Thumbprint, store, context);
        Assert.False(cert.IsValid);
        Assert.True(cert.ValidityStatus.HasFlag(X509ChainStatusFlags.NotTimeValid));
    }

    [Fact]
    public async Task Certificates_are_loaded_from_bytes_and_pfx_and_removed()
    {
        var client = Client();
        var ca = Make("CN=Loaded CA");
        var user = Make("CN=Loaded User", ca);
        // SetCert2 and the two async forms return one info per certificate found in the bytes, so
        // a single DER certificate gives exactly one.
        Assert.Equal(ca.Thumbprint, client.SetCert2(ca.RawData).Single().CertId);
        Assert.Equal(ca.Thumbprint, (await client.SetCert2Async(ca.RawData)).Single().CertId);
        Assert.Equal(ca.Thumbprint, (await client.GetCertInfosAsync(ca.RawData)).Single().CertId);
        Assert.Equal(ca.Thumbprint, new CarmaX509Certificate(ca.RawData, cryptoContext: service.NewContext()).CertID);
        // With no current stores the CA can only be found in the temp store, where SetCert2 placed
        // it.
        Assert.Equal(ca.Subject, client.GetCertInfo(ca.Thumbprint).Subject);

        // The password is not ASCII, so its encoding has to match on both sides.
        var pfx = user.Export(X509ContentType.Pfx, "пароль");
        Assert.True(client.SetCertWithPrivateKey(pfx, "пароль").Single().HasPrivateKey);
        var loaded = new CarmaX509Certificate(new MemoryStream(pfx), "пароль", null, service.NewContext());
        Assert.True(loaded.HasPrivateKey);
        // a wrong password falls back to SetCert2, which cannot open the PFX either
        Assert.Throws<CarmaServiceException>(() => new CarmaX509Certificate(new MemoryStream(pfx), "wrong", null, service.NewContext()));

        client.DeleteCertFromTempStore(ca.Thumbprint);
        Assert.Throws<NeedCertException>(() => client.GetCertInfo(ca.Thumbprint));
        // Deleting one id from the temp store removes only that certificate; the user certificate
        // and its key stay.
        Assert.True(client.GetCertInfo(user.Thumbprint).HasPrivateKey);
        // "*" empties the temp store, so the user certificate is gone too.
        client.DeleteCertFromTempStore("*");
        Assert.Throws<NeedCertException>(() => client.GetCertInfo(user.Thumbprint));
    }

    [Fact]
    public async Task Certificates_are_parsed_without_storing()
    {
        var client = Client();
        // The O value holds a comma and is quoted in the subject.
        var ca = Make("CN=Parsed CA, O=\"Commas, Inc.\"");
        Assert.Equal(ca.Subject, client.ParseCert(ca.RawData).Single().Subject);
        // The service quotes a value that contains a comma in OIDDescription, so the parsed value
        // must come back with the quotes removed.
        Assert.Equal("Commas, Inc.", (await client.ParseCertAsync(ca.RawData)).Single().OIDDescription["2.5.4.10"]);
        Assert.Equal(ca.Thumbprint, client.ParseCertDefaultDnFormat(ca.RawData).Single().CertId);
        Assert.Equal(ca.Thumbprint, (await client.GetCertificatesAsync(caMode.mode_parsecert, ca.RawData)).Single().CertId);
        // Parsing does not add anything to the temp store, so a later lookup by id still fails.
        Assert.Throws<NeedCertException>(() => client.GetCertInfo(ca.Thumbprint));
    }

    [Fact]
    public void Certificates_are_got_imported_and_shown()
    {
        var client = Client("Root");
        // GetCert returns the DER bytes of the certificate found in the current stores.
        Assert.Equal(service.Ca.RawData, client.GetCert(service.Ca.Thumbprint));

        var ca = Make("CN=Imported CA");
        var user = Make("CN=Imported User", ca);
        using var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        {
            // The archive holds a bare certificate and a password-less PFX, so one import brings
            // in both a certificate without a key and one with its key.
            foreach (var (name, bytes) in new[] { ("ca.cer", ca.RawData), ("user.pfx", user.Export(X509ContentType.Pfx)) })
                using (var entry = archive.CreateEntry(name).Open())
                    entry.Write(bytes);
        }
        client.Import(zip.ToArray());
        Assert.Equal(ca.Subject, client.GetCertInfo(ca.Thumbprint).Subject);
        Assert.True(client.GetCertInfo(user.Thumbprint).HasPrivateKey);

        client.ShowCert2(user.Thumbprint);
        // ShowCert2 returns without error for a known id and raises NeedCertException for an
        // unknown one.
        Assert.Throws<NeedCertException>(() => client.ShowCert2("00"));
    }

    [Fact]
    public void Data_is_hashed_by_the_service()
    {
        var context = service.NewContext();
        var client = context.CarmaClient;
        var data = RandomNumberGenerator.GetBytes(5000);
        Assert.Equal(SHA256.HashData(data), client.Hash(data, null, "SHA256"));
        // The algorithm can be given by name, by OID or, below, by XML digest URL.
        Assert.Equal(SHA384.HashData(data), client.Hash(data, null, "2.16.840.1.101.3.4.2.2"));
        // With a certificate id instead of an algorithm, the service picks the key's default hash:
        // SHA-256 for the RSA user key. For the P-384 key below, KeyHashAlgs finds 384 bits, not
        // above 384 but above 256, and so picks SHA-384.
        Assert.Equal(SHA256.HashData(data), client.Hash(data, service.User.Thumbprint));
        var ec = Make("CN=P-384 CA");
        client.SetCert2(ec.RawData);
        Assert.Equal(SHA384.HashData(data), client.Hash(data, ec.Thumbprint));
        // The 1024-byte buffer is smaller than the 5000 bytes of data, so the stream hash cannot
        // go in one buffer.
        client.StreamBufferSize = 1024;
        Assert.Equal(SHA512.HashData(data), client.Hash(new MemoryStream(data), null, "http://www.w3.org/2001/04/xmlenc#sha512"));
        Assert.Equal(SHA256.HashData(data), new CarmaSignatureDescription("http://www.w3.org/2001/04/xmldsig-more#rsa-sha256", context).GetDigest().ComputeHash(data));
        // The GOST digest URL is answered with an error by this service, which the client raises
        // as CarmaServiceException.
        Assert.Throws<CarmaServiceException>(() => client.Hash(data, null, "http://www.w3.org/2001/04/xmldsig-more#gostr3411"));
    }

    [Fact]
    public void X509Data_and_RSAKeyValue_are_read_from_certificates()
    {
        var context = service.NewContext();
        // X509Data holds an issuer-serial pair with an arbitrary serial and the user's DER
        // certificate, so both parts of the element are read.
        var xml = "<ds:X509Data xmlns:ds=\"http://www.w3.org/2000/09/xmldsig#\"><ds:X509IssuerSerial><ds:X509IssuerName>" + service.Ca.Subject +
                  "</ds:X509IssuerName><ds:X509SerialNumber>12345</ds:X509SerialNumber></ds:X509IssuerSerial><ds:X509Certificate>" +
                  Convert.ToBase64String(service.User.RawData) + "</ds:X509Certificate></ds:X509Data>";
        var document = new XmlDocument();
        document.LoadXml(xml);
        var data = (KeyInfoX509Data)CarmaCryptoManager.CreateFromName(CarmaCryptoManager.KeyInfoX509DataUrl, context);
        data.LoadXml(document.DocumentElement);
        Assert.Equal(service.User.Thumbprint, data.Certificates.Single().CertID);
        Assert.Equal((service.Ca.Subject, "12345"), (data.IssuerSerials.Single().IssuerName, data.IssuerSerials.Single().SerialNumber));
        var names = new XmlNamespaceManager(document.NameTable);
        names.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");
        // GetXml with the ds prefix must reproduce the loaded element character for character,
        // including the order of its children.
        Assert.Equal(xml, data.GetXml(names).OuterXml);

        // An RSAKeyValue built from the loaded certificate takes the certificate's public RSA
        // parameters, compared below with those .NET reads from the same certificate.
        var rsa = new RSAKeyValue(data.Certificates[0]).RsaParameters;
        var expected = service.User.GetRSAPublicKey().ExportParameters(false);
        Assert.Equal(expected.Modulus, rsa.Modulus);
        Assert.Equal(expected.Exponent, rsa.Exponent);
    }
}
