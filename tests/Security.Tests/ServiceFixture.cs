/*
 * Hosts the service in-process for the "service" test collection and makes the certificates and
 * signed objects the tests use. InitializeAsync builds the host on port 0 over a temporary store
 * folder, records the bound URL, then makes a CA and a user signed by it and writes both as files.
 * AddToStore puts a certificate in front of the service as a file in
 * StoreFolder/location/storeName, named by thumbprint. MakeAttrCert and MakeTimeStamp encode by
 * hand the fields that .NET has no builder for, and DisposeAsync stops the host before deleting
 * the folder.
 */
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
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
    /// <summary>
    /// Created when the fixture is constructed, before InitializeAsync hands it to the host.
    /// </summary>
    public string StoreFolder { get; } = Directory.CreateTempSubdirectory("carma-store-").FullName;
    public WebApplication App { get; private set; }
    public string Url { get; private set; }
    public X509Certificate2 Ca { get; private set; }
    public X509Certificate2 User { get; private set; }

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS choose a free port; the real address is read from App.Urls after
        // start.
        App = CarmaService.ServiceHost.Build(["--urls", "http://127.0.0.1:0", "--store", StoreFolder]);
        await App.StartAsync();
        // Set only once StartAsync has bound the port.
        Url = App.Urls.First();
        Ca = MakeCa("CN=Test CA, O=Security Tests");
        User = MakeUser("CN=Test User, O=Security Tests", Ca);
        AddToStore("Root", Ca, withKey: false);
        AddToStore("My", User, withKey: true);
    }

    public async Task DisposeAsync()
    {
        await App.StopAsync();
        // The recursive delete also removes the temporary files tests write into the folder.
        Directory.Delete(StoreFolder, true);
    }

    /// <summary>
    /// Each call gives a new context for Url with logging off.
    /// </summary>
    public CarmaCryptoServiceContext NewContext() =>
        new CarmaCryptoServiceContext(Url, string.Empty, CarmaCryptoServiceLogMode.NO, string.Empty);

    /// <summary>
    /// withKey writes a PFX with the private key as .pfx, otherwise only the DER certificate as
    /// .cer; the thumbprint name means adding the same certificate twice overwrites its file.
    /// </summary>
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
        // Critical CA basic constraints with no path length limit.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        // The subject key identifier lets MakeUser and the CRL builder record this CA's key id.
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        // Starting a day back keeps the certificate valid despite small clock differences.
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), notAfter ?? DateTimeOffset.UtcNow.AddYears(1));
    }

    public static X509Certificate2 MakeUser(string subject, X509Certificate2 issuer, DateTimeOffset? notAfter = null)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
        // The authority key id is taken from the issuer's key identifier, without the issuer name
        // and serial.
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(issuer, true, false));
        var serial = RandomNumberGenerator.GetBytes(8);
        // Clearing the top bit keeps the DER INTEGER serial positive.
        serial[0] &= 0x7F;
        // Create returns the certificate without a key; CopyWithPrivateKey attaches it, and the
        // keyless copy is disposed.
        using var cert = request.Create(issuer, DateTimeOffset.UtcNow.AddDays(-1), notAfter ?? DateTimeOffset.UtcNow.AddMonths(6), serial);
        return cert.CopyWithPrivateKey(key);
    }

    /// <summary>An RFC 5755 attribute certificate of the holder with a role, signed by the issuer.</summary>
    public static byte[] MakeAttrCert(X509Certificate2 holder, X509Certificate2 issuer, int serial, DateTimeOffset notBefore, DateTimeOffset notAfter)
    {
        var w = new AsnWriter(AsnEncodingRules.DER);
        using (w.PushSequence())
        {
            // Version 1 encodes v2; the holder follows as a SEQUENCE with [0] holding the holder
            // certificate's issuer name and serial.
            w.WriteInteger(1);
            using (w.PushSequence())
            using (w.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0)))
            {
                WriteGeneralNames(w, holder.IssuerName);
                w.WriteInteger(holder.SerialNumberBytes.Span);
            }
            // Issuer as the [0] form holding the CA's subject name.
            using (w.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0)))
                WriteGeneralNames(w, issuer.SubjectName);
            WriteSha256Rsa(w);
            w.WriteInteger(serial);
            // Validity as two GeneralizedTimes without fractional seconds.
            using (w.PushSequence())
            {
                w.WriteGeneralizedTime(notBefore, omitFractionalSeconds: true);
                w.WriteGeneralizedTime(notAfter, omitFractionalSeconds: true);
            }
            // One attribute, a role whose value has roleName [1] holding a GeneralName URI [6] as
            // IA5String.
            using (w.PushSequence())
            using (w.PushSequence())
            {
                w.WriteObjectIdentifier("2.5.4.72");
                using (w.PushSetOf())
                using (w.PushSequence())
                using (w.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 1)))
                    w.WriteCharacterString(UniversalTagNumber.IA5String, "urn:role:auditor", new Asn1Tag(TagClass.ContextSpecific, 6));
            }
        }
        // The encoded info is signed whole; the outer SEQUENCE repeats the algorithm and adds the
        // signature as a BIT STRING.
        var tbs = w.Encode();
        w = new AsnWriter(AsnEncodingRules.DER);
        using (w.PushSequence())
        {
            w.WriteEncodedValue(tbs);
            WriteSha256Rsa(w);
            w.WriteBitString(issuer.GetRSAPrivateKey()!.SignData(tbs, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }
        return w.Encode();
    }

    private static void WriteGeneralNames(AsnWriter w, X500DistinguishedName name)
    {
        // GeneralNames with one directoryName [4] wrapping the Name's DER.
        using (w.PushSequence())
        using (w.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 4)))
            w.WriteEncodedValue(name.RawData);
    }

    private static void WriteSha256Rsa(AsnWriter w)
    {
        using (w.PushSequence())
        {
            // sha256WithRSAEncryption with NULL parameters.
            w.WriteObjectIdentifier("1.2.840.113549.1.1.11");
            w.WriteNull();
        }
    }

    /// <summary>An RFC 3161 token for hash at time, signed by a TSA certificate with its ESS signing-certificate-v2 attribute; it holds the certificate when withCert.</summary>
    public static byte[] MakeTimeStamp(byte[] hash, X509Certificate2 tsa, DateTimeOffset time, bool withCert = true)
    {
        // Policy 1.2.3.4.5, the SHA-256 OID for the hash, serial bytes 0A 0B and the given time,
        // wrapped in the TSTInfo content type.
        var info = new Rfc3161TimestampTokenInfo(new Oid("1.2.3.4.5"), new Oid("2.16.840.1.101.3.4.2.1"), hash, new byte[] { 0x0A, 0x0B }, time);
        var cms = new SignedCms(new ContentInfo(new Oid("1.2.840.113549.1.9.16.1.4"), info.Encode()));
        // EndCertOnly puts just the TSA certificate in the token; None leaves it out, so a
        // verifier must find it in a store.
        var signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, tsa, tsa.GetRSAPrivateKey()) { IncludeOption = withCert ? X509IncludeOption.EndCertOnly : X509IncludeOption.None };
        var essCertIdV2 = new AsnWriter(AsnEncodingRules.DER);
        // SigningCertificateV2 with one ESSCertIDv2 holding only the SHA-256 hash of the
        // certificate, since SHA-256 is the default algorithm and may be omitted.
        using (essCertIdV2.PushSequence())
        using (essCertIdV2.PushSequence())
        using (essCertIdV2.PushSequence())
            essCertIdV2.WriteOctetString(SHA256.HashData(tsa.RawData));
        signer.SignedAttributes.Add(new AsnEncodedData("1.2.840.113549.1.9.16.2.47", essCertIdV2.Encode()));
        cms.ComputeSignature(signer);
        return cms.Encode();
    }

    /// <summary>A self-signed time-stamping certificate.</summary>
    public static X509Certificate2 MakeTsa()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Test TSA", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Critical extended key usage for time stamping.
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.8")], true));
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
    }
}

/// <summary>
/// Binds the name "service" to one ServiceFixture shared by all three test classes, whose tests
/// then do not run in parallel with each other.
/// </summary>
[CollectionDefinition("service")]
public class ServiceCollection : ICollectionFixture<ServiceFixture>;
