// Stand-in service: signing, verifying, signature info and show modes (CMS SignedData through SignedCms).
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace CarmaService;

public static partial class Handlers
{
    /// <summary>
    /// New signature, or one more signer on the signature in sendSignData (detached) or in the data
    /// (attached with addSigner).
    /// </summary>
    public static Answer mode_streamsign(Request r)
    {
        bool attached = r.Bool("isAttached");
        var existing = r.Bytes("sendSignData") ?? (attached && r.Bool("addSigner") ? r.Data : null);
        return new() { Output = Signing.Sign(r, r.Data, existing, attached, r.Int("certInclude"), r.Str("senderCertId"), r.Bytes("attrCert")) };
    }

    /// <summary>The same with the settings in attrib (include_chain, signature, signature_type, subject_cert).</summary>
    public static Answer mode_sign_pack(Request r)
    {
        var attrib = r.Json.TryGetProperty("attrib", out var a) && a.ValueKind == JsonValueKind.Object ? a : throw new StatusException("ERROR attrib is missing");
        string? Field(string name) => attrib.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        var existing = Field("signature") is { Length: > 0 } s ? Convert.FromBase64String(s) : null;
        int include = attrib.TryGetProperty("include_chain", out var i) && i.ValueKind == JsonValueKind.Number ? i.GetInt32() : 0;
        return new() { Output = Signing.Sign(r, r.Data, existing, Field("signature_type") == "attached", include, Field("subject_cert"), null) };
    }

    /// <summary>A detached CMS signature over the hash given as the data.</summary>
    public static Answer mode_signhash(Request r)
    {
        if (r.Bool("isAttached"))
            throw new StatusException("ERROR a signature over a hash cannot hold the data");
        return new() { Output = Signing.SignHash(r, r.Data, Signing.Signer(r, r.Str("senderCertId")), r.Int("certInclude")) };
    }

    public static Answer mode_SignRaw(Request r)
    {
        var cert = Signing.Signer(r, r.Str("senderCertId"));
        return new() { Output = Signing.Raw(cert, r.Data, Signing.HashOf(r, cert), hashed: false) };
    }

    public static Answer mode_SignHashRaw(Request r) =>
        new() { Output = Signing.Raw(Signing.Signer(r, r.Str("senderCertId")), r.Data, Signing.HashBySize(r.Data.Length), hashed: true) };

    public static Answer mode_VerifyRaw(Request r)
    {
        var cert = r.Service.FindCert(r, r.Str("senderCertId"));
        var signature = r.Bytes("sendSignData") ?? throw new StatusException("ERROR sendSignData is missing");
        var name = Signing.HashOf(r, cert);
        bool valid = cert.GetRSAPublicKey() is { } rsa ? rsa.VerifyData(r.Data, signature, name, RSASignaturePadding.Pkcs1)
            : cert.GetECDsaPublicKey() is { } ec ? ec.VerifyData(r.Data, signature, name)
            : throw new StatusException("ERROR unsupported key algorithm " + cert.PublicKey.Oid.Value);
        return new() { ["verifyResult"] = Info.Verify(valid ? 0 : Signing.BadSignature, valid ? null : "the signature does not match the data", r.Service.ChainStatus(cert)) };
    }

    /// <summary>Checks every signer and the chain of each signer's certificate; needExtraction also gives the content.</summary>
    public static Answer mode_streamverify(Request r)
    {
        var (cms, attached) = Signing.Decode(r.Bytes("sendSignData"), r.Data);
        return new() { ["verifyResult"] = Signing.VerifyAll(r, cms), Output = attached && r.Bool("needExtraction") ? cms.ContentInfo.Content : null };
    }

    public static Answer mode_verifystreamsignature(Request r)
    {
        var (cms, _) = Signing.Decode(r.Bytes("sendSignData") ?? throw new StatusException("ERROR sendSignData is missing"), r.Data);
        return new() { ["verifyResult"] = Signing.VerifyAll(r, cms, r.Service.TryFindCert(r, r.Str("senderCertId"))) };
    }

    public static Answer mode_streamsigninfo(Request r) => new() { ["signInfo"] = Signing.Infos(r, r.Bytes("sendSignData"), r.Data, plain: false) };

    /// <summary>mul_sign = {signatures, data}; result holds SignInfo objects as System.Text.Json reads them.</summary>
    public static Answer mode_decode(Request r)
    {
        var mul = r.Json.TryGetProperty("mul_sign", out var m) && m.ValueKind == JsonValueKind.Object ? m : throw new StatusException("ERROR mul_sign is missing");
        byte[]? Field(string name) => mul.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? Convert.FromBase64String(v.GetString()!) : null;
        var signature = Field("signatures") ?? throw new StatusException("ERROR mul_sign.signatures is missing");
        return new() { ["result"] = Signing.Infos(r, signature, Field("data") ?? [], plain: true) };
    }

    /// <summary>Counter-signature of the signer at signerIndex (in the signInfo order).</summary>
    public static Answer mode_streamcosign(Request r)
    {
        var cert = Signing.Signer(r, r.Str("senderCertId"));
        var (cms, _) = Signing.Decode(r.Data, null);
        var signers = Signing.Ordered(cms.SignerInfos);
        int index = r.Int("signerIndex");
        if (index < 0 || index >= signers.Length)
            throw new StatusException($"ERROR no signer {index} in the signature");
        signers[index].ComputeCounterSignature(Signing.CmsSigner(r, cert, r.Int("certInclude"), null, signers[index].CounterSignerInfos));
        return new() { Output = cms.Encode() };
    }

    /// <summary>The content of an attached signature.</summary>
    public static Answer mode_streamconvertsigntype(Request r)
    {
        var (cms, attached) = Signing.Decode(r.Data, null);
        return attached ? new() { Output = cms.ContentInfo.Content } : throw new StatusException("ERROR the signature holds no data");
    }

    public static Answer mode_getSignCmsInfo(Request r)
    {
        var (cms, _) = Signing.Decode(r.Data, null);
        return new()
        {
            ["CMSInfo"] = new Dictionary<string, object?>
            {
                ["ContentType"] = cms.ContentInfo.ContentType.Value,
                ["Certs"] = cms.Certificates.Select(c => Info.Cert(r.Service, c, false)).ToArray(),
            }
        };
    }

    /// <summary>The real service opens a window; the stand-in prints the signers and their results.</summary>
    public static Answer mode_streamshowsign(Request r)
    {
        Signing.Show(r, r.Bytes("sendSignData"), r.Data);
        return new();
    }

    public static Answer mode_streamshowsignMulty(Request r)
    {
        var signatures = r.Json.TryGetProperty("signatures", out var s) && s.ValueKind == JsonValueKind.Array
            ? s.EnumerateArray().Select(v => Convert.FromBase64String(v.GetString() ?? "")).ToArray()
            : throw new StatusException("ERROR signatures are missing");
        foreach (var signature in signatures)
            Signing.Show(r, signature, r.Data);
        return new();
    }
}
