/*
 * Decodes a CMS signature extension that carries the time-stamp OID into a TstInfo. Its Data is
 * Base64 of UTF-16 text holding key=value pairs separated by semicolons, which ParserHelper splits
 * and unquotes before they are mapped by key onto the TstInfo fields.
 */
using Briraria.Carma.Cryptography.Client.Helpers;
using System.Text;

namespace Briraria.Carma.Cryptography.Client.Extensions;

internal static class TstInfoExtensions
{
    public static TstInfo? ToTstInfo(this CarmaCMSSignatureExtension ext)
    {
        // Returns null for a null extension, null Data or any other OID.
        if (ext?.Data == null || ext.OID != CarmaCMSSignatureExtension.TimeStampExtensionOID)
            return null;

        var base64 = (string)ext.Data!;
        var bytes = Convert.FromBase64String(base64);
        // Encoding.Unicode is UTF-16 little-endian. The trims remove whitespace, then a byte-order
        // mark, then replacement characters left at the ends.
        var raw = Encoding.Unicode.GetString(bytes).Trim().Trim('\uFEFF').Trim('�');

        // Разбиваем на пары key=value по ';' (игнорируя ; внутри кавычек)
        var parts = ParserHelper.SplitTopLevelBySemicolon(raw);
        // Keys match regardless of case, and a repeated key keeps its last value.
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in parts)
        {
            if (string.IsNullOrWhiteSpace(p)) continue;
            var idx = p.IndexOf('=');
            // Skips parts with no '=' or an empty key, such as "=x".
            if (idx <= 0) continue;
            var key = p[..idx].Trim();
            var val = p[(idx + 1)..].Trim();
            val = ParserHelper.Unquote(val);
            dict[key] = val;
        }

        // Every field except the time defaults to an empty string. A missing or unparseable
        // UtcTime makes ParseUtcDateTime throw FormatException.
        return new TstInfo
        {
            Version = GetOrEmpty(dict, "Version"),
            Serial = GetOrEmpty(dict, "Serial"),
            Policy = GetOrEmpty(dict, "Policy"),
            HashAlgorithm = GetOrEmpty(dict, "HashAlg"),
            HashValue = GetOrEmpty(dict, "HashValue"),
            Accuracy = GetOrEmpty(dict, "Accuracy"),
            Ordering = GetOrEmpty(dict, "Ordering"),
            Nonce = GetOrEmpty(dict, "Nonce"),
            Tsa = GetOrEmpty(dict, "Tsa"),
            TimeStampUTC = ParserHelper.ParseUtcDateTime(GetOrEmpty(dict, "UtcTime")),
        };
    }

    private static string GetOrEmpty(Dictionary<string, string> map, string key)
    {
        if (!map.TryGetValue(key, out var v)) return string.Empty;
        return v ?? string.Empty;
    }
}
