// Stand-in service: what the signing modes share (signers, signing order, verification, signing a hash).
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace CarmaService;

/// <summary>What the signing modes share.</summary>
public static class Signing
{
    public const long BadSignature = 0x80090006; // NTE_BAD_SIGNATURE
    public const string SignerAttrOid = "1.2.840.113549.1.9.16.2.18"; // id-aa-ets-signerAttr
    public const string TstOid = "1.2.840.113549.1.9.16.2.14"; // id-aa-signatureTimeStampToken

    /// <summary>The signer's certificate with its private key.</summary>
    public static X509Certificate2 Signer(Request r, string? certId)
    {
        var cert = r.Service.FindCert(r, certId);
        return cert.HasPrivateKey ? cert : throw new StatusException("ERROR no private key for " + certId);
    }

    /// <summary>hashAlg when given, else the default for the certificate's key.</summary>
    public static HashAlgorithmName HashOf(Request r, X509Certificate2 cert) =>
        r.Str("hashAlg") is { Length: > 0 } alg ? Handlers.HashName(alg) : Info.KeyHashAlgs(cert)[0];

    public static HashAlgorithmName HashBySize(int size) => size switch
    {
        20 => HashAlgorithmName.SHA1,
        32 => HashAlgorithmName.SHA256,
        48 => HashAlgorithmName.SHA384,
        64 => HashAlgorithmName.SHA512,
        _ => throw new StatusException($"ERROR no hash algorithm gives {size} bytes"),
    };

    /// <summary>PKCS #1 v1.5 (RSA) or DER (ECDSA) signature of the data or of its hash.</summary>
    public static byte[] Raw(X509Certificate2 cert, byte[] data, HashAlgorithmName name, bool hashed, DSASignatureFormat ecFormat = DSASignatureFormat.IeeeP1363FixedFieldConcatenation)
    {
        using var rsa = cert.GetRSAPrivateKey();
        if (rsa != null)
            return hashed ? rsa.SignHash(data, name, RSASignaturePadding.Pkcs1) : rsa.SignData(data, name, RSASignaturePadding.Pkcs1);
        using var ec = cert.GetECDsaPrivateKey() ?? throw new StatusException("ERROR unsupported key algorithm " + cert.PublicKey.Oid.Value);
        return hashed ? ec.SignHash(data, ecFormat) : ec.SignData(data, name, ecFormat);
    }

    /// <summary>The certificates a signature carries: 0 none, 1 the chain, 2 the signer's only.</summary>
    public static X509Certificate2[] Included(Request r, X509Certificate2 cert, int include)
    {
        if (include != 1)
            return include == 0 ? [] : [cert];
        using var chain = r.Service.BuildChain(cert);
        return chain.ChainElements.Select(e => e.Certificate).ToArray();
    }

    /// <summary>
    /// Signers are reported by signing time, then SignId (DER sorts the signers of the encoding); a new
    /// signer's time is kept past the others', so it comes last.
    /// </summary>
    public static SignerInfo[] Ordered(SignerInfoCollection signers) =>
        signers.Cast<SignerInfo>().OrderBy(s => SignTime(s) ?? DateTime.MinValue).ThenBy(SignId, StringComparer.Ordinal).ToArray();

    public static DateTime? SignTime(SignerInfo si) =>
        si.SignedAttributes.Cast<CryptographicAttributeObject>().SelectMany(a => a.Values.Cast<AsnEncodedData>()).OfType<Pkcs9SigningTime>().FirstOrDefault()?.SigningTime.ToUniversalTime();

    /// <summary>Unique in the signature and unchanged when signers are added: from the signature value.</summary>
    public static string SignId(SignerInfo si) => Convert.ToHexString(SHA1.HashData(si.GetSignature()));

    private static DateTime NextTime(IEnumerable<SignerInfo> siblings)
    {
        var now = DateTime.UtcNow;
        now = now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond));
        var last = siblings.Select(SignTime).Max();
        return last >= now ? last.Value.AddSeconds(1) : now;
    }

    public static CmsSigner CmsSigner(Request r, X509Certificate2 cert, int include, byte[]? attrCert, SignerInfoCollection siblings)
    {
        var signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, cert)
        {
            IncludeOption = X509IncludeOption.None,
            DigestAlgorithm = new Oid(Info.HashOid(Info.KeyHashAlgs(cert)[0])),
        };
        signer.Certificates.AddRange(Included(r, cert, include));
        foreach (var attribute in Attributes(r, NextTime(siblings.Cast<SignerInfo>()), attrCert))
            signer.SignedAttributes.Add(attribute);
        return signer;
    }

    /// <summary>Signing time, comment and uri, and the attribute certificate as certified signer attributes.</summary>
    private static List<AsnEncodedData> Attributes(Request r, DateTime time, byte[]? attrCert)
    {
        var list = new List<AsnEncodedData> { new Pkcs9SigningTime(time) };
        if (r.Str("comment") is { Length: > 0 } comment)
            list.Add(new Pkcs9DocumentDescription(comment));
        if (r.Str("uri") is { Length: > 0 } uri)
            list.Add(new Pkcs9DocumentName(uri));
        if (attrCert != null)
        {
            var w = new AsnWriter(AsnEncodingRules.DER);
            using (w.PushSequence())
            using (w.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 1, true)))
                w.WriteEncodedValue(attrCert);
            list.Add(new AsnEncodedData(SignerAttrOid, w.Encode()));
        }
        return list;
    }

    /// <summary>The attribute certificate among the signer's certified attributes, or null.</summary>
    public static byte[]? AttrCert(SignerInfo si)
    {
        foreach (var value in si.SignedAttributes.Cast<CryptographicAttributeObject>().Where(a => a.Oid.Value == SignerAttrOid).SelectMany(a => a.Values.Cast<AsnEncodedData>()))
        {
            var choices = new AsnReader(value.RawData, AsnEncodingRules.BER).ReadSequence();
            while (choices.HasData)
                if (choices.PeekTag().HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 1)))
                    return choices.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 1, true)).ReadEncodedValue().ToArray();
                else
                    choices.ReadEncodedValue();
        }
        return null;
    }

    /// <summary>The signature, decoded; attached when it holds its content, else over the data given.</summary>
    public static (SignedCms cms, bool attached) Decode(byte[]? signature, byte[]? data)
    {
        var cms = new SignedCms();
        try
        {
            cms.Decode(signature ?? data ?? []);
            if (cms.ContentInfo.Content.Length > 0 || signature == null || data == null)
                return (cms, cms.ContentInfo.Content.Length > 0);
            cms = new SignedCms(new ContentInfo(data), true);
            cms.Decode(signature);
            return (cms, false);
        }
        catch (CryptographicException e)
        {
            throw new StatusException("ERROR not a CMS signature: " + e.Message);
        }
    }

    public static byte[] Sign(Request r, byte[] data, byte[]? existing, bool attached, int include, string? certId, byte[]? attrCert)
    {
        var cert = Signer(r, certId);
        var cms = existing is { Length: > 0 } ? Decode(existing, data).cms : new SignedCms(new ContentInfo(data), !attached);
        cms.ComputeSignature(CmsSigner(r, cert, include, attrCert, cms.SignerInfos));
        return cms.Encode();
    }

    /// <summary>
    /// Certificates a signer may be found among: the signature's, and when a signer's is not there, the
    /// stores' and the temp store's.
    /// </summary>
    public static X509Certificate2Collection Pool(Request r, SignedCms cms, X509Certificate2? extra = null)
    {
        var pool = new X509Certificate2Collection(cms.Certificates);
        if (extra != null)
            pool.Add(extra);
        if (All(cms.SignerInfos).Any(si => Cert(si, pool) == null))
            pool.AddRange(r.Service.KnownCerts().ToArray());
        return pool;
    }

    private static IEnumerable<SignerInfo> All(SignerInfoCollection signers) =>
        signers.Cast<SignerInfo>().SelectMany(s => All(s.CounterSignerInfos).Prepend(s));

    public static X509Certificate2? Cert(SignerInfo si, X509Certificate2Collection pool) =>
        si.Certificate ?? pool.Cast<X509Certificate2>().FirstOrDefault(si.SignerIdentifier.MatchesCertificate);

    /// <summary>VerifyResult of one signer: its signature, and its certificate's chain.</summary>
    public static Dictionary<string, object?> Verify(Request r, SignerInfo si, X509Certificate2Collection pool)
    {
        var cert = Cert(si, pool);
        string? error = null;
        try
        {
            si.CheckSignature(pool, verifySignatureOnly: true);
        }
        catch (CryptographicException e)
        {
            error = e.Message;
        }
        return Info.Verify(error == null ? 0 : BadSignature, error, cert == null ? Service.NotChecked : r.Service.ChainStatus(cert));
    }

    /// <summary>VerifyResult of the whole signature: every signer and counter-signer, the chains OR-ed.</summary>
    public static Dictionary<string, object?> VerifyAll(Request r, SignedCms cms, X509Certificate2? extra = null)
    {
        var pool = Pool(r, cms, extra);
        string? error = null;
        try
        {
            cms.CheckSignature(pool, verifySignatureOnly: true);
        }
        catch (CryptographicException e)
        {
            error = e.Message;
        }
        var certs = All(cms.SignerInfos).Select(s => Cert(s, pool)).ToArray();
        int chain = certs.Any(c => c == null) ? Service.NotChecked : certs.Aggregate(0, (all, c) => all | r.Service.ChainStatus(c!));
        return Info.Verify(error == null ? 0 : BadSignature, error, chain);
    }

    public static Dictionary<string, object?>[] Infos(Request r, byte[]? signature, byte[] data, bool plain)
    {
        var (cms, attached) = Decode(signature, data);
        var pool = Pool(r, cms);
        return Ordered(cms.SignerInfos).Select(si => Info.Sign(r, si, pool, attached, plain)).ToArray();
    }

    public static void Show(Request r, byte[]? signature, byte[] data)
    {
        var (cms, attached) = Decode(signature, data);
        var pool = Pool(r, cms);
        Console.WriteLine($"Signature ({(attached ? "attached" : "detached")}, {cms.ContentInfo.Content.Length} bytes of data), {cms.SignerInfos.Count} signer(s):");
        void Print(SignerInfo si, string indent)
        {
            var verify = Verify(r, si, pool);
            Console.WriteLine($"{indent}{Cert(si, pool)?.Subject ?? "(unknown signer)"}, signed {SignTime(si):u}: {verify["SignatureVerifyResultString"]}; {verify["CertificateVerifyResultString"]}");
            foreach (var counter in Ordered(si.CounterSignerInfos))
                Print(counter, indent + "  counter-signed by ");
        }
        foreach (var si in Ordered(cms.SignerInfos))
            Print(si, "  ");
    }

    /// <summary>
    /// Detached SignedData over a hash: signed attributes (content type, signing time, message digest =
    /// the hash, comment, uri) signed with the key, one signer, written with AsnWriter.
    /// </summary>
    public static byte[] SignHash(Request r, byte[] hash, X509Certificate2 cert, int include)
    {
        var name = HashBySize(hash.Length);
        var digestOid = Info.HashOid(name);
        var attrs = new AsnWriter(AsnEncodingRules.DER);
        using (attrs.PushSetOf(new Asn1Tag(TagClass.ContextSpecific, 0, true)))
        {
            var contentType = new AsnWriter(AsnEncodingRules.DER);
            contentType.WriteObjectIdentifier("1.2.840.113549.1.7.1");
            var digest = new AsnWriter(AsnEncodingRules.DER);
            digest.WriteOctetString(hash);
            var all = Attributes(r, NextTime([]), null);
            all.Add(new AsnEncodedData("1.2.840.113549.1.9.3", contentType.Encode()));
            all.Add(new AsnEncodedData("1.2.840.113549.1.9.4", digest.Encode()));
            foreach (var a in all)
                using (attrs.PushSequence())
                {
                    attrs.WriteObjectIdentifier(a.Oid!.Value!);
                    using (attrs.PushSetOf())
                        attrs.WriteEncodedValue(a.RawData);
                }
        }
        var signedAttrs = attrs.Encode();
        var toSign = (byte[])signedAttrs.Clone();
        toSign[0] = 0x31; // signed as a SET OF
        bool isRsa = cert.GetRSAPublicKey() != null;
        var signature = Raw(cert, toSign, name, hashed: false, DSASignatureFormat.Rfc3279DerSequence);

        var w = new AsnWriter(AsnEncodingRules.DER);
        void AlgId(string oid, bool nullParams)
        {
            using (w.PushSequence())
            {
                w.WriteObjectIdentifier(oid);
                if (nullParams)
                    w.WriteNull();
            }
        }
        using (w.PushSequence())
        {
            w.WriteObjectIdentifier("1.2.840.113549.1.7.2");
            using (w.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true)))
            using (w.PushSequence())
            {
                w.WriteInteger(1);
                using (w.PushSetOf())
                    AlgId(digestOid, false);
                using (w.PushSequence())
                    w.WriteObjectIdentifier("1.2.840.113549.1.7.1");
                var certs = Included(r, cert, include);
                if (certs.Length > 0)
                    using (w.PushSetOf(new Asn1Tag(TagClass.ContextSpecific, 0, true)))
                        foreach (var c in certs)
                            w.WriteEncodedValue(c.RawData);
                using (w.PushSetOf())
                using (w.PushSequence())
                {
                    w.WriteInteger(1);
                    using (w.PushSequence())
                    {
                        w.WriteEncodedValue(cert.IssuerName.RawData);
                        w.WriteInteger(cert.SerialNumberBytes.Span);
                    }
                    AlgId(digestOid, false);
                    w.WriteEncodedValue(signedAttrs);
                    if (isRsa)
                        AlgId("1.2.840.113549.1.1.1", true);
                    else
                        AlgId(name.Name switch { "SHA1" => "1.2.840.10045.4.1", "SHA384" => "1.2.840.10045.4.3.3", "SHA512" => "1.2.840.10045.4.3.4", _ => "1.2.840.10045.4.3.2" }, false);
                    w.WriteOctetString(signature);
                }
            }
        }
        return w.Encode();
    }
}
