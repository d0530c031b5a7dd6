// Stand-in service: CRLs, attribute certificates, issuer signatures, time-stamp tokens and the ASN.1 structure.
using System.Collections.Concurrent;
using System.Formats.Asn1;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Briraria.Carma.Cryptography;

namespace CarmaService;

public static partial class Handlers
{
    /// <summary>The attribute certificates mode_parseAttrCert has seen, by their Id (SHA-1 of the DER).</summary>
    private static readonly ConcurrentDictionary<string, byte[]> AttrCerts = new(StringComparer.OrdinalIgnoreCase);

    public static Answer mode_parsecrl(Request r)
    {
        BigInteger number;
        try
        {
            CertificateRevocationListBuilder.Load(r.Data, out number);
        }
        catch (CryptographicException e)
        {
            throw new StatusException("ERROR not a CRL: " + e.Message);
        }
        var tbs = new AsnReader(r.Data, AsnEncodingRules.DER).ReadSequence().ReadSequence();
        if (tbs.PeekTag().HasSameClassAndValue(Asn1Tag.Integer))
            tbs.ReadInteger();
        tbs.ReadSequence();
        var issuer = new X500DistinguishedName(tbs.ReadEncodedValue().Span);
        var thisUpdate = ReadCrlTime(tbs);
        DateTimeOffset? nextUpdate = tbs.HasData && IsCrlTime(tbs.PeekTag()) ? ReadCrlTime(tbs) : null;
        var revoked = new List<string>();
        if (tbs.HasData && tbs.PeekTag().HasSameClassAndValue(Asn1Tag.Sequence))
            for (var entries = tbs.ReadSequence(); entries.HasData;)
                revoked.Add(Convert.ToHexString(entries.ReadSequence().ReadIntegerBytes().Span));
        var extensions = tbs.HasData ? Info.ExtensionList(tbs.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true)).ReadSequence()) : [];
        var aki = extensions.FirstOrDefault(e => (string?)e["OidValue"] == "2.5.29.35") is { } akiExt
            ? new X509AuthorityKeyIdentifierExtension((byte[])akiExt["RawData"]!, false).KeyIdentifier : null;
        return new Answer
        {
            ["crlInfo"] = new Dictionary<string, object?>
            {
                ["AuthorityKeyId"] = aki is { } id ? Convert.ToHexString(id.Span) : "",
                ["Issuer"] = issuer.Name,
                ["X500NameIssuer"] = issuer.Name,
                ["OIDIssuer"] = Info.OidText(issuer),
                ["Number"] = number.ToString(),
                ["ValidFromUTC"] = thisUpdate.UtcDateTime,
                ["ValidToUTC"] = (nextUpdate ?? DateTimeOffset.MaxValue).UtcDateTime,
                ["RevokedCerts"] = revoked,
                ["RawData"] = r.Data,
                ["Extensions"] = extensions,
            },
        };
    }

    private static bool IsCrlTime(Asn1Tag tag) => tag.HasSameClassAndValue(Asn1Tag.UtcTime) || tag.HasSameClassAndValue(Asn1Tag.GeneralizedTime);

    private static DateTimeOffset ReadCrlTime(AsnReader reader) =>
        reader.PeekTag().HasSameClassAndValue(Asn1Tag.UtcTime) ? reader.ReadUtcTime() : reader.ReadGeneralizedTime();

    public static Answer mode_parseAttrCert(Request r)
    {
        var info = Info.AttrCert(r.Data);
        AttrCerts[(string)info["Id"]!] = r.Data;
        return new Answer { ["attrCertInfo"] = info };
    }

    public static Answer mode_getAttrCertInfo(Request r)
    {
        var id = r.Str("senderCertId") ?? "";
        var info = Info.AttrCert(AttrCerts.TryGetValue(id, out var der) ? der : throw new NeedCert(id));
        if (r.Bool("needExtraction"))
        {
            // the time checks only: outside its period it reads as an expired certificate does
            var now = DateTime.UtcNow;
            int validity = (int)((DateTime)info["ValidFromUTC"]! <= now && now <= (DateTime)info["ValidToUTC"]! ? X509ChainStatusFlags.NoError : X509ChainStatusFlags.NotTimeValid);
            info["Validity"] = validity;
            info["ValidityNumber"] = validity.ToString();
        }
        return new Answer { ["attrCertInfo"] = info };
    }

    public static Answer mode_verifyCertSignature(Request r)
    {
        try
        {
            X509CertificateLoader.LoadCertificate(r.Data).Dispose();
        }
        catch (CryptographicException e)
        {
            throw new StatusException("ERROR not a certificate: " + e.Message);
        }
        return VerifyIssuerSignature(r);
    }

    public static Answer mode_verifyCRLSignature(Request r)
    {
        try
        {
            CertificateRevocationListBuilder.Load(r.Data, out _);
        }
        catch (CryptographicException e)
        {
            throw new StatusException("ERROR not a CRL: " + e.Message);
        }
        return VerifyIssuerSignature(r);
    }

    /// <summary>Checks the signature of a signed SEQUENCE {tbs, algorithm, BIT STRING} with the public key of senderCertId.</summary>
    private static Answer VerifyIssuerSignature(Request r)
    {
        var issuer = r.Service.FindCert(r, r.Str("senderCertId"));
        var signed = new AsnReader(r.Data, AsnEncodingRules.DER).ReadSequence();
        var tbs = signed.ReadEncodedValue().Span;
        var alg = signed.ReadSequence().ReadObjectIdentifier();
        var signature = signed.ReadBitString(out _);
        var hash = alg switch
        {
            "1.2.840.113549.1.1.5" or "1.2.840.10045.4.1" => HashAlgorithmName.SHA1,
            "1.2.840.113549.1.1.11" or "1.2.840.10045.4.3.2" => HashAlgorithmName.SHA256,
            "1.2.840.113549.1.1.12" or "1.2.840.10045.4.3.3" => HashAlgorithmName.SHA384,
            "1.2.840.113549.1.1.13" or "1.2.840.10045.4.3.4" => HashAlgorithmName.SHA512,
            _ => throw new StatusException("ERROR unsupported signature algorithm " + alg),
        };
        bool valid;
        if (alg.StartsWith("1.2.840.10045."))
        {
            using var ec = issuer.GetECDsaPublicKey();
            valid = ec != null && ec.VerifyData(tbs, signature, hash, DSASignatureFormat.Rfc3279DerSequence);
        }
        else
        {
            using var rsa = issuer.GetRSAPublicKey();
            valid = rsa != null && rsa.VerifyData(tbs, signature, hash, RSASignaturePadding.Pkcs1);
        }
        return new Answer { ["verifyResult"] = Info.Verify(valid ? 0 : Signing.BadSignature, valid ? null : "the issuer's signature does not match", r.Service.ChainStatus(issuer)) };
    }

    public static Answer mode_checkEncapTSP(Request r)
    {
        var fields = Info.Tst(r.Data);
        Rfc3161TimestampToken.TryDecode(r.Data, out var token, out _);
        var candidates = new X509Certificate2Collection(r.Service.KnownCerts().ToArray());
        if (!token!.VerifySignatureForHash(token.TokenInfo.GetMessageHash().Span, token.TokenInfo.HashAlgorithmId, out _, candidates))
            throw new StatusException("ERROR the time-stamp token's signature does not verify");
        return new Answer { Output = Encoding.Unicode.GetBytes(JsonSerializer.Serialize(fields)) };
    }

    /// <summary>One line an item: indent by depth, class, tag, constructed flag, header and content lengths.</summary>
    public static Answer mode_getAsn1Structure(Request r)
    {
        var text = new StringBuilder();
        try
        {
            foreach (var (depth, tag, header, _, content) in Info.Asn1Items(r.Data))
            {
                var tagName = tag.TagClass == TagClass.Universal ? ((UniversalTags)tag.TagValue).ToString() : $"[{tag.TagValue}]";
                text.Append(' ', depth * 2).Append($"{(TagClasses)((int)tag.TagClass >> 6)} {tagName} ")
                    .AppendLine($"{(tag.IsConstructed ? TagConstructed.Constructed : TagConstructed.Primitive)} header={header} length={content.Length}");
            }
        }
        catch (AsnContentException e)
        {
            throw new StatusException("ERROR not ASN.1: " + e.Message);
        }
        if (text.Length == 0)
            throw new StatusException("ERROR no ASN.1 data");
        return new Answer { Output = Encoding.UTF8.GetBytes(text.ToString()) };
    }
}
