/*
 * Rebuilds a CertExtension from a loosely typed dictionary by reading the OidValue,
 * OidFriendlyName, RawData and FormattedData keys. A null input, or a missing or non-string
 * OidValue, returns a CertExtension with nothing set.
 */
using System.Security.Cryptography;

namespace Briraria.Carma.Cryptography.Client.Extensions;

internal static class CertExtensionExtensions
{
    public static CertExtension ToCertExtension(this Dictionary<string, object>? extension)
    {
        var result = new CertExtension();

        if (extension == null) return result;

        if (!extension.TryGetValue("OidValue", out object? oidValueObj) || oidValueObj is not string oidValue) return result;
        string? oidFriendlyName = extension.TryGetValue("OidFriendlyName", out object? friendlyObj) && friendlyObj is string f ? f : null;

        // OID — восстановление
        var oidObj = new Oid(oidValue, oidFriendlyName);
        result.OidValue = oidObj.Value;
        result.OidFriendlyName = oidObj.FriendlyName;

        // RawData — бинарные данные
        if (extension.TryGetValue("RawData", out object? rawDataObj))
        {
            // RawData accepts bytes or a Base64 string, and invalid Base64 throws FormatException.
            // Any other type gives an empty array, and with no RawData key the property keeps its
            // default.
            if (rawDataObj is byte[] bytes)
                result.RawData = bytes;
            else if (rawDataObj is string base64)
                result.RawData = Convert.FromBase64String(base64);
            else
                result.RawData = [];
        }

        // FormattedData — строка (если нужно)
        result.FormattedData = extension.TryGetValue("FormattedData", out object? formattedObj) && formattedObj is string formatted && !string.IsNullOrEmpty(formatted) ? formatted : string.Empty;

        // A missing, non-string or empty FormattedData leaves an empty string.
        return result;
    }
}
