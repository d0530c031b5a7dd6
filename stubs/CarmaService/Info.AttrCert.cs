// Stand-in service: AttrCertInfo of an attribute certificate (RFC 5755), and the ASN.1 walk it shares with mode_getAsn1Structure.
using System.Formats.Asn1;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace CarmaService;

public static partial class Info
{
    private static readonly Asn1Tag AcTag0 = new(TagClass.ContextSpecific, 0, true);

    /// <summary>AttrCertInfo keys of a DER attribute certificate.</summary>
    public static Dictionary<string, object?> AttrCert(byte[] der)
    {
        try
        {
            var outer = new AsnReader(der, AsnEncodingRules.DER);
            var ac = outer.ReadSequence();
            outer.ThrowIfNotEmpty();
            var info = ac.ReadSequence();
            if (info.ReadInteger() != 1)
                throw new AsnContentException("version is not v2");
            // Holder: baseCertificateID [0] IssuerSerial, entityName [1], objectDigestInfo [2]
            var holder = info.ReadSequence();
            string? holderIssuer = null, holderSerial = null;
            while (holder.HasData)
            {
                var tag = holder.PeekTag();
                if (tag.TagClass != TagClass.ContextSpecific || tag.TagValue > 2)
                    throw new AsnContentException("bad holder");
                if (tag.TagValue != 0)
                {
                    holder.ReadEncodedValue();
                    continue;
                }
                var baseId = holder.ReadSequence(AcTag0);
                holderIssuer = GeneralNamesText(baseId.ReadSequence());
                holderSerial = Convert.ToHexString(baseId.ReadIntegerBytes().Span);
            }
            // AttCertIssuer: v1Form GeneralNames or v2Form [0] { issuerName GeneralNames OPTIONAL, … }
            string issuer = "";
            if (info.PeekTag().HasSameClassAndValue(AcTag0))
            {
                var v2 = info.ReadSequence(AcTag0);
                if (v2.HasData && v2.PeekTag().HasSameClassAndValue(Asn1Tag.Sequence))
                    issuer = GeneralNamesText(v2.ReadSequence());
            }
            else
                issuer = GeneralNamesText(info.ReadSequence());
            var signatureAlg = info.ReadSequence().ReadObjectIdentifier();
            var serial = Convert.ToHexString(info.ReadIntegerBytes().Span);
            var period = info.ReadSequence();
            var from = period.ReadGeneralizedTime();
            var to = period.ReadGeneralizedTime();
            var attributes = new List<Dictionary<string, object?>>();
            var attrs = info.ReadSequence();
            while (attrs.HasData)
            {
                var attr = attrs.ReadSequence();
                var oid = new Oid(attr.ReadObjectIdentifier());
                var values = attr.ReadSetOf();
                while (values.HasData)
                {
                    var value = values.ReadEncodedValue().ToArray();
                    attributes.Add(new()
                    {
                        ["OidValue"] = oid.Value,
                        ["OidFriendlyName"] = oid.FriendlyName ?? oid.Value,
                        ["RawData"] = value,
                        ["FormattedData"] = string.Join(", ", Asn1Items(value).Where(i => !i.Tag.IsConstructed).Select(i => Asn1Text(i.Tag, i.Encoded.Span, i.Content.Span))),
                    });
                }
            }
            if (info.HasData && info.PeekTag().HasSameClassAndValue(Asn1Tag.PrimitiveBitString))
                info.ReadBitString(out _);
            var extensions = info.HasData ? ExtensionList(info.ReadSequence()) : [];
            info.ThrowIfNotEmpty();
            ac.ReadSequence();
            ac.ReadBitString(out _);
            ac.ThrowIfNotEmpty();
            return new Dictionary<string, object?>
            {
                ["Version"] = "V2",
                ["Id"] = Convert.ToHexString(SHA1.HashData(der)),
                ["HolderSerial"] = holderSerial,
                ["HolderIssuer"] = holderIssuer,
                ["Serial"] = serial,
                ["SignatureAlg"] = signatureAlg,
                ["Issuer"] = issuer,
                ["ValidFromUTC"] = from.UtcDateTime,
                ["ValidToUTC"] = to.UtcDateTime,
                ["Attributes"] = attributes,
                ["Extensions"] = extensions,
                ["RawData"] = der,
            };
        }
        catch (Exception e) when (e is AsnContentException or CryptographicException)
        {
            throw new StatusException("ERROR not an attribute certificate: " + e.Message);
        }
    }

    /// <summary>The directory names of GeneralNames, "; " between them.</summary>
    private static string GeneralNamesText(AsnReader generalNames)
    {
        var names = new List<string>();
        while (generalNames.HasData)
        {
            if (generalNames.PeekTag().HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 4)))
                names.Add(new X500DistinguishedName(generalNames.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 4, true)).ReadEncodedValue().Span).Name);
            else
                generalNames.ReadEncodedValue();
        }
        return string.Join("; ", names);
    }

    /// <summary>Extensions [{OidValue, OidFriendlyName, RawData, FormattedData}] of an Extensions SEQUENCE.</summary>
    public static Dictionary<string, object?>[] ExtensionList(AsnReader extensions)
    {
        var list = new List<Dictionary<string, object?>>();
        while (extensions.HasData)
        {
            var ext = extensions.ReadSequence();
            var oid = ext.ReadObjectIdentifier();
            bool critical = ext.PeekTag().HasSameClassAndValue(Asn1Tag.Boolean) && ext.ReadBoolean();
            var e = new X509Extension(oid, ext.ReadOctetString(), critical);
            list.Add(new()
            {
                ["OidValue"] = e.Oid?.Value,
                ["OidFriendlyName"] = e.Oid?.FriendlyName,
                ["RawData"] = e.RawData,
                ["FormattedData"] = e.Format(false),
            });
        }
        return list.ToArray();
    }

    /// <summary>Every BER item of data, depth first, with its depth, header length and content.</summary>
    public static IEnumerable<(int Depth, Asn1Tag Tag, int Header, ReadOnlyMemory<byte> Encoded, ReadOnlyMemory<byte> Content)> Asn1Items(ReadOnlyMemory<byte> data, int depth = 0)
    {
        while (!data.IsEmpty)
        {
            var tag = Asn1Tag.Decode(data.Span, out _);
            AsnDecoder.ReadEncodedValue(data.Span, AsnEncodingRules.BER, out int offset, out int length, out int consumed);
            var content = data.Slice(offset, length);
            yield return (depth, tag, offset, data[..consumed], content);
            if (tag.IsConstructed)
                foreach (var item in Asn1Items(content, depth + 1))
                    yield return item;
            data = data[consumed..];
        }
    }

    /// <summary>The value of a primitive item as text: strings, OIDs, numbers, times; hex otherwise.</summary>
    public static string Asn1Text(Asn1Tag tag, ReadOnlySpan<byte> encoded, ReadOnlySpan<byte> content)
    {
        bool printable = content.Length > 0 && !content.ContainsAnyExceptInRange((byte)0x20, (byte)0x7E);
        if (tag.TagClass != TagClass.Universal)
            return printable ? Encoding.ASCII.GetString(content) : Convert.ToHexString(content);
        return (UniversalTagNumber)tag.TagValue switch
        {
            UniversalTagNumber.UTF8String => Encoding.UTF8.GetString(content),
            UniversalTagNumber.BMPString => Encoding.BigEndianUnicode.GetString(content),
            UniversalTagNumber.ObjectIdentifier => AsnDecoder.ReadObjectIdentifier(encoded, AsnEncodingRules.BER, out _),
            UniversalTagNumber.Integer => new BigInteger(content, isBigEndian: true).ToString(),
            UniversalTagNumber.Boolean => content.Length == 1 && content[0] != 0 ? "true" : "false",
            _ when printable => Encoding.Latin1.GetString(content),
            _ => Convert.ToHexString(content),
        };
    }
}
