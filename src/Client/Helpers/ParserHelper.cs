/*
 * Text parsing helpers. They parse dates to UTC with a culture guessed from separator characters,
 * split on semicolons while respecting double quotes, and strip one pair of surrounding quotes.
 * ParseUtcDateTime is the throwing wrapper over ParseUtcDateTimeNullable, which depends on
 * GuessCulture.
 */
using System.Globalization;
using System.Text;

namespace Briraria.Carma.Cryptography.Client.Helpers;

internal static class ParserHelper
{

    /// <summary>
    /// Преобразует строку с датой/временем в UTC DateTime.
    /// Если строка не содержит информацию о смещении — считает её UTC.
    /// </summary>
    public static DateTime? ParseUtcDateTimeNullable(string value)
    {
        // Null or empty input returns null. Whitespace-only input reaches TryParse and fails
        // there.
        if (string.IsNullOrEmpty(value)) return null;

        // Разрешаем пробелы и конвертацию в UTC
        var styles = DateTimeStyles.AllowLeadingWhite |
                     DateTimeStyles.AllowTrailingWhite |
                     DateTimeStyles.AllowInnerWhite |
                     DateTimeStyles.AdjustToUniversal |
                     DateTimeStyles.AssumeUniversal;

        // With AssumeUniversal and AdjustToUniversal, text without an offset reads as UTC and text
        // with an offset is converted. For example, "24.09.2025 14:59:51" gives 14:59:51 UTC, and
        // "2025-09-24T14:59:51+03:00" gives 11:59:51 UTC.
        var culture = GuessCulture(value);

        if (!DateTime.TryParse(value, culture, styles, out var dt))
            return null;

        // Приводим к UTC
        if (dt.Kind == DateTimeKind.Local)
            dt = dt.ToUniversalTime();
        else if (dt.Kind == DateTimeKind.Unspecified)
            dt = DateTime.SpecifyKind(dt, DateTimeKind.Utc);

        return dt;
    }

    /// <summary>
    /// The tests run in the order '-', '.', '/', and the first match wins. A string containing both
    /// '-' and '.' therefore uses the invariant culture.
    /// </summary>
    private static CultureInfo GuessCulture(string s)
    {
        // Грубая эвристика: yyyy-MM-dd — ISO (Invariant), dd.MM.yyyy — RU, dd/MM/yyyy — EN
        if (s.Contains('-')) return CultureInfo.InvariantCulture; // ISO 8601
        if (s.Contains('.')) return new CultureInfo("ru-RU", false);     // 24.09.2025 14:59:51
        if (s.Contains('/')) return new CultureInfo("en-GB", false);     // 24/09/2025 ...
        return CultureInfo.InvariantCulture;
    }

    /// <summary>
    /// Обёртка для удобства: выбрасывает FormatException,
    /// если строку не удалось разобрать.
    /// </summary>
    public static DateTime ParseUtcDateTime(string value)
    {
        var dt = ParseUtcDateTimeNullable(value);
        if (!dt.HasValue)
            throw new FormatException($"Невозможно определить формат времени: {value}");
        return dt.Value;
    }

    /// <summary>
    /// A ';' inside double quotes stays in the current part, and the quotes themselves are kept.
    /// Each part is trimmed. Empty parts between separators are kept, but an empty part after a
    /// final ';' is dropped. For example, a=1;;b="x;y"; gives [a=1, "", b="x;y"].
    /// </summary>
    public static List<string> SplitTopLevelBySemicolon(string input)
    {
        var parts = new List<string>();
        var buf = new StringBuilder(input.Length);
        var inQuotes = false;

        for (var i = 0; i < input.Length; i++)
        {
            var ch = input[i];
            if (ch == '"')
            {
                // An unbalanced quote keeps everything after it in one part.
                inQuotes = !inQuotes;
                buf.Append(ch);
            }
            else if (ch == ';' && !inQuotes)
            {
                parts.Add(buf.ToString().Trim());
                buf.Clear();
            }
            else
            {
                buf.Append(ch);
            }
        }
        if (buf.Length > 0) parts.Add(buf.ToString().Trim());
        return parts;
    }

    public static string Unquote(string s)
    {
        s = s.Trim();
        // Only one matching pair is removed after trimming; a lone quote is left as is.
        if (s.Length >= 2 && s[0] == '"' && s[^1] == '"')
            s = s[1..^1];
        return s;
    }

}
