// Stand-in service: the fields of an RFC 3161 time-stamp token (mode_checkEncapTSP, SignInfo extensions).
using System.Globalization;
using System.Security.Cryptography.Pkcs;

namespace CarmaService;

public static partial class Info
{
    /// <summary>Version, Serial, Policy, HashAlgorithm, HashValue, Accuracy, Ordering, Nonce, Tsa, UtcTime of a token.</summary>
    public static Dictionary<string, string> Tst(byte[] token)
    {
        if (!Rfc3161TimestampToken.TryDecode(token, out var tst, out _))
            throw new StatusException("ERROR not an RFC 3161 time-stamp token");
        var info = tst.TokenInfo;
        return new Dictionary<string, string>
        {
            ["Version"] = info.Version.ToString(CultureInfo.InvariantCulture),
            ["Serial"] = Convert.ToHexString(info.GetSerialNumber().Span),
            ["Policy"] = info.PolicyId.Value ?? "",
            ["HashAlgorithm"] = info.HashAlgorithmId.Value ?? "",
            ["HashValue"] = Convert.ToHexString(info.GetMessageHash().Span),
            ["Accuracy"] = info.AccuracyInMicroseconds?.ToString(CultureInfo.InvariantCulture) ?? "",
            ["Ordering"] = info.IsOrdering ? "true" : "false",
            ["Nonce"] = info.GetNonce() is { } nonce ? Convert.ToHexString(nonce.Span) : "",
            ["Tsa"] = info.GetTimestampAuthorityName() is { } tsa ? Convert.ToBase64String(tsa.Span) : "",
            ["UtcTime"] = info.Timestamp.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
        };
    }
}
