/*
 * Converts a JsonElement tree into plain CLR values. Objects become string-keyed dictionaries,
 * arrays become lists, and scalars become string, long, double, bool or null. The public
 * ToDictionaryRecursive extension is the entry point, and it recurses with ConvertJsonElement into
 * nested objects and arrays.
 */
using System.Text.Json;

namespace Briraria.Carma.Cryptography.Client.Converters;

public static class SJsonConverter
{
    /// <summary>
    /// A root array is keyed by position as text, so [true, 5] gives {"0": true, "1": 5L}. Any
    /// scalar root gives an empty dictionary, never null.
    /// </summary>
    private static Dictionary<string, object>? _ToDictionaryRecursive(JsonElement element)
    {
        var dictionary = new Dictionary<string, object>();

        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in element.EnumerateObject())
            {
                // A repeated property name keeps its last value, because the indexer overwrites.
                dictionary[property.Name] = ConvertJsonElement(property.Value)!;
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            int index = 0;
            foreach (var item in element.EnumerateArray())
            {
                dictionary[index.ToString()] = ConvertJsonElement(item)!;
                index++;
            }
        }

        return dictionary;
    }

    private static object? ConvertJsonElement(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            return _ToDictionaryRecursive(element);
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            // Nested arrays become List<object>, unlike a root array, which is keyed by index.
            var list = new List<object>();
            foreach (var item in element.EnumerateArray())
            {
                list.Add(ConvertJsonElement(item)!); // Рекурсивно добавляем элементы массива
            }
            return list; // Возвращаем список объектов
        }
        else if (element.ValueKind == JsonValueKind.String)
        {
            return element.GetString();
        }
        else if (element.ValueKind == JsonValueKind.Number)
        {
            // Integers that fit in Int64 stay exact, while values such as 1.5 or 1e30 fall back to
            // double.
            if (element.TryGetInt64(out long l))
                return l;
            else
                return element.GetDouble();
        }
        else if (element.ValueKind == JsonValueKind.True ||
            element.ValueKind == JsonValueKind.False)
        {
            return element.GetBoolean();
        }
        else if (element.ValueKind == JsonValueKind.Null)
        {
            return null;
        }
        else
        {
            // Any remaining kind is returned as its raw JSON text.
            return element.GetRawText();
        }
    }

    public static Dictionary<string, object>? ToDictionaryRecursive(this JsonElement element) => _ToDictionaryRecursive(element);
}
