/*
 * Fills objects from string-keyed dictionaries by reflection. Each key is matched to a property
 * through an AltName attribute first, then by exact property name. ParseDictionary converts each
 * value according to the property's type. For nested info types and arrays of them, it calls that
 * type's public static ParseDictionary, which normally comes back here, so nested dictionaries are
 * handled recursively. Keys with no writable match, and properties of unlisted types, are skipped.
 * A conversion error is rethrown as InvalidOperationException naming the key.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace Briraria.Carma.Cryptography.Client.Helpers;

internal static class SerializableHelper
{
    #region Private functions

    /// <summary>
    /// Returns the first public property whose attribute satisfies the predicate, or null if none
    /// does.
    /// </summary>
    public static PropertyInfo FindPropertyWithAttribute<TAttribute>(Type type, Func<TAttribute, bool> predicate)
        where TAttribute : Attribute
    {
        return type.GetProperties()
            .FirstOrDefault(p =>
            {
                var attr = p.GetCustomAttribute<TAttribute>();
                return attr != null && predicate(attr);
            });
    }

    public static T? ParseDictionary<T>(Dictionary<string, object>? dictionary) where T : class, new()
    {
        // Null or empty input returns null rather than an empty object.
        if (dictionary == null || dictionary.Count() == 0) return null;
        var obj = new T();


        foreach (var kvp in dictionary)
        {
            var propertyName = kvp.Key;
            var jsonProp = kvp.Value;

            // The AltName match comes first. A property X carrying AltName Y is therefore filled
            // from key Y, and also by name from key X, with whichever comes later winning.
            var prop = FindPropertyWithAttribute<AltNameAttribute>(typeof(T), attr => attr.Name == propertyName);
            if (prop == null)
                prop = typeof(T).GetProperty(propertyName);

            // Read-only properties are skipped silently.
            if (prop == null || !prop.CanWrite) continue;

            try
            {
                if (prop.PropertyType == typeof(string))
                {
                    prop.SetValue(obj, jsonProp?.ToString());
                }
                else if (prop.PropertyType == typeof(string[]))
                {
                    var strings = ParseStringArray(jsonProp);
                    prop.SetValue(obj, strings);
                }
                else if (prop.PropertyType == typeof(bool))
                {
                    prop.SetValue(obj, ParseToBool(jsonProp));
                }
                else if (prop.PropertyType == typeof(int))
                {
                    prop.SetValue(obj, ParseToInt(jsonProp));
                }
                else if (prop.PropertyType == typeof(byte[]))
                {
                    prop.SetValue(obj, ParseToByteArray(jsonProp));
                }
                // Обработка специфических классов
                else if (prop.PropertyType == typeof(AttributeInfo[]))
                {
                    SetArrayProperty<AttributeInfo>(obj, prop, jsonProp);
                }
                else if (prop.PropertyType == typeof(CarmaCMSSignatureExtension[]))
                {
                    SetArrayProperty<CarmaCMSSignatureExtension>(obj, prop, jsonProp);
                }
                else if (prop.PropertyType == typeof(SignInfo[]))
                {
                    SetArrayProperty<SignInfo>(obj, prop, jsonProp);
                }
                else if (prop.PropertyType == typeof(CertInfo[]))
                {
                    SetArrayProperty<CertInfo>(obj, prop, jsonProp);
                }
                else if (prop.PropertyType == typeof(CertInfo))
                {
                    SetProperty<CertInfo>(obj, prop, jsonProp);
                }
                else if (prop.PropertyType == typeof(AttrCertInfo))
                {
                    SetProperty<AttrCertInfo>(obj, prop, jsonProp);
                }
                else if (prop.PropertyType == typeof(VerifyResult))
                {
                    SetProperty<VerifyResult>(obj, prop, jsonProp);
                }
                // Обработка словарей
                else if (prop.PropertyType == typeof(Dictionary<string, string>))
                {
                    prop.SetValue(obj, ParseStrToDictionary(jsonProp));
                }
                // Обработка сложных типов
                else if (prop.PropertyType == typeof(Oid))
                {
                    prop.SetValue(obj, ParseToOid(jsonProp));
                }
                else if (prop.PropertyType == typeof(X509ChainStatusFlags))
                {
                    prop.SetValue(obj, ParseX509Flags(jsonProp));
                }
                // Обработка long
                else if (prop.PropertyType == typeof(long))
                {
                    prop.SetValue(obj, ParseToLong(jsonProp));
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Ошибка при обработке свойства '{propertyName}': {ex.Message}", ex);
            }
        }

        // A writable SourceDictionary property receives the input dictionary instance itself, not
        // a copy.
        var sourceDictionaryProperty = typeof(T).GetProperty("SourceDictionary");
        if (sourceDictionaryProperty != null && sourceDictionaryProperty.CanWrite)
        {
            sourceDictionaryProperty.SetValue(obj, dictionary);
        }

        return obj;
    }

    /// <summary>
    /// A string is split into lines on CRLF, and each line at its first '='. For example,
    /// "CN=a=b\r\nO=c" gives {CN: "a=b", O: "c"}, and lines with no '=' are dropped. A
    /// Dictionary&lt;string, string&gt; is returned as the same instance. Other inputs give an
    /// empty dictionary.
    /// </summary>
    static Dictionary<string, string> ParseStrToDictionary(object? value)
    {
        var result = new Dictionary<string, string>();

        if (value is string str)
        {
            // Значение может содержать '='; повторный ключ (OU, DC) перезаписывается
            foreach (var pair in str.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).Select(k => k.Split('=', 2)).Where(p => p.Length == 2))
                result[pair[0]] = pair[1];
        }
        else if (value is Dictionary<string, string> dict)
            result = dict;
        else if (value is Dictionary<string, object> objDict)
        {
            // Each value is cast to string, so a non-string value throws InvalidCastException,
            // which ParseDictionary reports as InvalidOperationException.
            result = objDict.ToDictionary(k => k.Key, k => (string)k.Value);
        }

        return result;
    }

    /// <summary>
    /// A string is split on ';' and its pieces trimmed, so "a; b;;c" gives [a, b, c]. A string[] is
    /// returned as is, and any other value gives an empty array.
    /// </summary>
    static string[] ParseStringArray(object? value)
    {
        if (value is string str)
            return str.Split(';', StringSplitOptions.RemoveEmptyEntries)
                      .Select(s => s.Trim())
                      .Where(s => !string.IsNullOrEmpty(s))
                      .ToArray();
        if (value is string[] array)
            return array;
        return Array.Empty<string>();
    }

    /// <summary>
    /// Accepts a bool, or "true"/"false" in any case. Any other string throws FormatException.
    /// </summary>
    static bool ParseToBool(object? value)
    {
        if (value is bool b) return b;
        if (value is string s)
            return bool.Parse(s);
        return (bool)value;
    }

    /// <summary>
    /// Non-digit characters are stripped before parsing, so "12 ms" reads as 12, "-5" as 5 and
    /// "1.5" as 15. Null, text with no digits, or other types give 0. A long is cast to int.
    /// </summary>
    static int ParseToInt(object? value)
    {
        if (value == null) return 0;
        if (value is int i) return i;
        if (value is long l) return (int)l;
        if (value is string s && int.TryParse(Regex.Replace(s, @"\D", string.Empty), out int num))
            return num;
        return 0;
    }

    /// <summary>
    /// Strings keep only their digits, so "16,199" gives 16199. Other values go through
    /// Convert.ToInt64, which gives 0 for null and throws FormatException for a string with no
    /// digits.
    /// </summary>
    static long ParseToLong(object? value)
    {
        if (value is long i) return i;
        if (value is string s && long.TryParse(Regex.Replace(s, @"\D", string.Empty), out long result))
            return result;
        return Convert.ToInt64(value);
    }

    /// <summary>
    /// Strings are decoded as Base64, and byte arrays pass through unchanged.
    /// </summary>
    static byte[] ParseToByteArray(object? value)
    {
        if (value is string s)
            return Convert.FromBase64String(s);
        else if (value is byte[] b)
            return b;

        return Convert.FromBase64String((string)value);
    }

    /// <summary>
    /// Oid(string) accepts either a dotted value or a friendly name.
    /// </summary>
    static Oid ParseToOid(object? value)
    {
        if (value is string str)
            return new Oid(str);

        return new Oid((string)value);
    }

    /// <summary>
    /// Null, and code 16199 as a string or an integer, map to NoError. Other integers are cast to
    /// the flags, and strings are parsed as flag names or numbers, with unparseable text also
    /// giving NoError.
    /// </summary>
    static X509ChainStatusFlags ParseX509Flags(object? value)
    {
        X509ChainStatusFlags result = X509ChainStatusFlags.NoError;

        if (value is null) return result;

        if (value is string str)
        {
            if (ulong.TryParse(str, out ulong code) && code == 16199) return result;

            if (Enum.TryParse<X509ChainStatusFlags>(str, out var flags))
                return flags;
        }
        else if (value is int || value is long || value is ulong)
        {
            ulong code = Convert.ToUInt64(value);

            if (code == 16199) return result;

            return (X509ChainStatusFlags)Enum.ToObject(typeof(X509ChainStatusFlags), code);
        }

        return result;
    }

    /// <summary>
    /// A dictionary is treated as its values in enumeration order, which fits the index-keyed
    /// dictionaries made from arrays. Elements that are not dictionaries are dropped. Values that
    /// are neither a dictionary nor enumerable leave the property unchanged.
    /// </summary>
    static void SetArrayProperty<T>(object target, PropertyInfo property, object? value) where T : class, new()
    {
        // Обрабатываем как List<object>, так и Dictionary<string, object>
        if (value is Dictionary<string, object> dict)
        {
            // Преобразуем Dictionary в массив объектов
            value = dict.Values.ToArray();
        }

        if (value is IEnumerable<object> enumerable)
        {
            // Создаем массив T (без ToList!)
            T[] array = enumerable
                .OfType<Dictionary<string, object>>() // Фильтруем только Dictionary
                .Select(item => ConvertDictionaryToObject<T>(item))
                .ToArray();

            property.SetValue(target, array);
        }
    }

    /// <summary>
    /// Only a dictionary is converted. Anything else, including null, leaves the property as it
    /// was.
    /// </summary>
    static void SetProperty<T>(object target, PropertyInfo property, object? value) where T : class, new()
    {
        if (value is Dictionary<string, object> dict)
        {
            property.SetValue(target, ConvertDictionaryToObject<T>(dict));
        }
    }

    /// <summary>
    /// Invokes T's public static ParseDictionary. If T has none, or the call throws, null is
    /// returned, so failures in nested objects never reach ParseDictionary's error wrapping.
    /// </summary>
    static T ConvertDictionaryToObject<T>(Dictionary<string, object> dictionary) where T : class, new()
    {
        try
        {
            var method = typeof(T).GetMethod(
                "ParseDictionary",
                BindingFlags.Public | BindingFlags.Static);

            if (method == null) return default(T)!;

            // Передаем словарь как первый аргумент (plain array)
            return (T)method.Invoke(null, [dictionary])!;
        }
        catch (Exception)
        {
            return default(T)!;
        }
    }

    #endregion

}
