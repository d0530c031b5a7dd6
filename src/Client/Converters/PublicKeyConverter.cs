/*
 * Writes an X509 PublicKey as a JSON object with four properties: the OID friendly name, the
 * parameters and key value as Format(false) text, and the key serialized as an AsymmetricAlgorithm
 * chosen by the OID. Property names pass through the options' naming policy. Reading hands the
 * work to the default serializer.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Briraria.Carma.Cryptography.Client.Converters;

public class PublicKeyConverter : JsonConverter<PublicKey>
{
    public override PublicKey Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        try
        {
            return JsonSerializer.Deserialize<PublicKey>(ref reader, options);
        }
        catch (NotSupportedException)
        {
            // Если нет конвертера, то возвращаем null
            return null!;
        }
    }

    public override void Write(Utf8JsonWriter writer, PublicKey value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();

        writer.WritePropertyName(ConvertName(nameof(PublicKey.Oid), options));
        JsonSerializer.Serialize(writer, value.Oid?.FriendlyName, options);

        writer.WritePropertyName(ConvertName(nameof(PublicKey.EncodedParameters), options));
        JsonSerializer.Serialize(writer, value.EncodedParameters?.Format(false), options);

        writer.WritePropertyName(ConvertName(nameof(PublicKey.EncodedKeyValue), options));
        JsonSerializer.Serialize(writer, value.EncodedKeyValue?.Format(false), options);

        // Only the four OID values listed produce a key object. Any other algorithm leaves key
        // null, so Key is written as JSON null.
        AsymmetricAlgorithm? key = value.Oid.Value switch
        {
            "1.2.840.113549.1.1.1" => value.GetRSAPublicKey(),
            "1.2.840.10040.4.1" => value.GetDSAPublicKey(),
            "1.2.840.10045.2.1" => value.GetECDsaPublicKey(),
            "1.3.132.1.12" => value.GetECDiffieHellmanPublicKey(),
            _ => null
        };

        writer.WritePropertyName(ConvertName(nameof(PublicKey.Key), options));

        if (key != null)
        {
            // The key object exists only for this output and is disposed as soon as it has been
            // serialized.
            using var _ = key;
            JsonSerializer.Serialize(writer, key, options);
        }
        else
        {
            writer.WriteNullValue();
        }

        writer.WriteEndObject();
    }

    /// <summary>
    /// With no options or no naming policy, the C# name is kept; a camelCase policy would turn
    /// EncodedKeyValue into encodedKeyValue.
    /// </summary>
    private string ConvertName(string propertyName, JsonSerializerOptions options) => options?.PropertyNamingPolicy?.ConvertName(propertyName) ?? propertyName;
}
