// Stand-in service: encryption modes, to certificates (EnvelopedCms) and by a shared 32-byte secret (AES-256-GCM).
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;

namespace CarmaService;

public static partial class Handlers
{
    private const string Aes256Cbc = "2.16.840.1.101.3.4.1.42";
    private const string AttributeCertificateOid = "2.5.4.58"; // id-at-attributeCertificate
    private const string EnvelopedDataOid = "1.2.840.113549.1.7.3";

    /// <summary>Envelopes the data to every certificate of recipientCertId (";"-separated) and to senderCertId when given.</summary>
    public static Answer mode_streammultyenc(Request r)
    {
        var recipients = (r.Str("recipientCertId") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(id => r.Service.FindCert(r, id)).ToList();
        var sender = string.IsNullOrEmpty(r.Str("senderCertId")) ? null : r.Service.FindCert(r, r.Str("senderCertId"));
        if (recipients.Count == 0)
            throw new StatusException("ERROR recipientCertId is missing");
        if (sender != null && !recipients.Any(c => c.Thumbprint == sender.Thumbprint))
            recipients.Add(sender);
        return new Answer { Output = Envelope(r.Data, recipients, sender, null) };
    }

    /// <summary>Envelopes the data to encryptCertId, carrying the attribute certificate recipientAttrCerts.</summary>
    public static Answer mode_streamenvelope(Request r) =>
        new() { Output = Envelope(r.Data, [r.Service.FindCert(r, r.Str("encryptCertId"))], null, r.Bytes("recipientAttrCerts")) };

    /// <summary>Decrypts with the private key of recipientCertId.</summary>
    public static Answer mode_streamdecode(Request r)
    {
        var cert = r.Service.FindCert(r, r.Str("recipientCertId"));
        var cms = DecodeEnveloped(r.Data);
        var recipient = cms.RecipientInfos.Cast<RecipientInfo>().FirstOrDefault(ri => Matches(ri, cert))
            ?? throw new StatusException("ERROR the message is not encrypted to certificate " + Service.CertId(cert));
        using var key = cert.GetRSAPrivateKey() ?? throw new StatusException("ERROR no private key for certificate " + Service.CertId(cert));
        cms.Decrypt(recipient, key);
        return new Answer { Output = cms.ContentInfo.Content };
    }

    /// <summary>The ids of the recipients whose certificates are in the stores or the temp store.</summary>
    public static Answer mode_getreciplist(Request r)
    {
        var known = r.Service.KnownCerts().ToList();
        var ids = DecodeEnveloped(r.Data).RecipientInfos.Cast<RecipientInfo>()
            .SelectMany(ri => known.Where(c => Matches(ri, c)).Take(1))
            .Select(Service.CertId).Distinct().ToArray();
        return new Answer { ["certificates"] = ids };
    }

    /// <summary>CMSInfo of an enveloped message: its content type and the originator certificates it carries.</summary>
    public static Answer mode_getEncCmsInfo(Request r)
    {
        var cms = DecodeEnveloped(r.Data);
        return new Answer
        {
            ["CMSInfo"] = new Dictionary<string, object?>
            {
                ["ContentType"] = EnvelopedDataOid,
                ["Certs"] = cms.Certificates.Select(c => Info.Cert(r.Service, c, false)).ToArray(),
            }
        };
    }

    private static byte[] Envelope(byte[] data, List<X509Certificate2> recipients, X509Certificate2? sender, byte[]? attrCert)
    {
        var cms = new EnvelopedCms(new ContentInfo(data), new AlgorithmIdentifier(new Oid(Aes256Cbc)));
        if (sender != null)
            cms.Certificates.Add(sender);
        if (attrCert != null)
            cms.UnprotectedAttributes.Add(new AsnEncodedData(AttributeCertificateOid, attrCert));
        var collection = new CmsRecipientCollection();
        foreach (var cert in recipients)
            collection.Add(new CmsRecipient(SubjectIdentifierType.IssuerAndSerialNumber, cert));
        cms.Encrypt(collection);
        return cms.Encode();
    }

    private static EnvelopedCms DecodeEnveloped(byte[] data)
    {
        var cms = new EnvelopedCms();
        try
        {
            cms.Decode(data);
        }
        catch (CryptographicException e)
        {
            throw new StatusException("ERROR not an enveloped CMS message: " + e.Message);
        }
        return cms;
    }

    private static bool Matches(RecipientInfo ri, X509Certificate2 cert) => ri.RecipientIdentifier.Value switch
    {
        X509IssuerSerial s => s.IssuerName == cert.IssuerName.Name && s.SerialNumber.Equals(cert.SerialNumber, StringComparison.OrdinalIgnoreCase),
        string ski => cert.Extensions.OfType<X509SubjectKeyIdentifierExtension>().Any(e => ski.Equals(e.SubjectKeyIdentifier, StringComparison.OrdinalIgnoreCase)),
        _ => false,
    };

    // Shared-secret modes: one format, nonce (12) | tag (16) | ciphertext, AES-256-GCM keyed by the secret in params.

    public static Answer mode_encSimmetric(Request r) => SecretEncrypt(r);
    public static Answer mode_encryptsimple(Request r) => SecretEncrypt(r);
    public static Answer mode_stream_encryptsimple(Request r) => SecretEncrypt(r);
    public static Answer mode_decSimmetric(Request r) => SecretDecrypt(r);
    public static Answer mode_decryptsimple(Request r) => SecretDecrypt(r);
    public static Answer mode_stream_decryptsimple(Request r) => SecretDecrypt(r);

    private static AesGcm SecretKey(Request r) =>
        r.Bytes("params") is { Length: 32 } secret ? new AesGcm(secret, 16) : throw new StatusException("ERROR the secret (params) must be 32 bytes");

    private static Answer SecretEncrypt(Request r)
    {
        using var aes = SecretKey(r);
        var output = new byte[28 + r.Data.Length];
        RandomNumberGenerator.Fill(output.AsSpan(0, 12));
        aes.Encrypt(output.AsSpan(0, 12), r.Data, output.AsSpan(28), output.AsSpan(12, 16));
        return new Answer { Output = output };
    }

    private static Answer SecretDecrypt(Request r)
    {
        using var aes = SecretKey(r);
        if (r.Data.Length < 28)
            throw new StatusException("ERROR the encrypted data is too short");
        var output = new byte[r.Data.Length - 28];
        try
        {
            aes.Decrypt(r.Data.AsSpan(0, 12), r.Data.AsSpan(28), r.Data.AsSpan(12, 16), output);
        }
        catch (AuthenticationTagMismatchException)
        {
            throw new StatusException("ERROR wrong secret or damaged data");
        }
        return new Answer { Output = output };
    }
}
