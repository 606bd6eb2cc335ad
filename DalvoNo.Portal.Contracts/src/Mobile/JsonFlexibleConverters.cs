using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalvoNo.Portal.Contracts.Mobile;

// Les montants et quantités saisis sur le mobile arrivent soit en nombre JSON, soit en chaîne
// ("12.5") : ces convertisseurs lisent les deux formes et écrivent toujours un nombre.

/// <summary>Décimal lu depuis un nombre JSON ou une chaîne numérique (culture invariante).</summary>
public sealed class JsonFlexibleDecimalConverter : JsonConverter<decimal>
{
    public override decimal Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => reader.TokenType switch
        {
            JsonTokenType.Number => reader.GetDecimal(),
            JsonTokenType.String when decimal.TryParse(reader.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) => d,
            _ => throw new JsonException($"Nombre décimal attendu, lu {reader.TokenType}."),
        };

    public override void Write(Utf8JsonWriter writer, decimal value, JsonSerializerOptions options)
        => writer.WriteNumberValue(value);
}

/// <summary>Variante nullable de <see cref="JsonFlexibleDecimalConverter"/> : <c>null</c> reste null.</summary>
public sealed class JsonFlexibleDecimalNullableConverter : JsonConverter<decimal?>
{
    private static readonly JsonFlexibleDecimalConverter Valeur = new();

    public override bool HandleNull => true;

    public override decimal? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => reader.TokenType == JsonTokenType.Null ? null : Valeur.Read(ref reader, typeof(decimal), options);

    public override void Write(Utf8JsonWriter writer, decimal? value, JsonSerializerOptions options)
    {
        if (value is { } d) writer.WriteNumberValue(d);
        else writer.WriteNullValue();
    }
}

/// <summary>Entier lu depuis un nombre JSON ou une chaîne numérique (culture invariante).</summary>
public sealed class JsonFlexibleIntConverter : JsonConverter<int>
{
    public override int Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => reader.TokenType switch
        {
            JsonTokenType.Number when reader.TryGetInt32(out var n) => n,
            JsonTokenType.String when int.TryParse(reader.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) => n,
            _ => throw new JsonException($"Nombre entier attendu, lu {reader.TokenType}."),
        };

    public override void Write(Utf8JsonWriter writer, int value, JsonSerializerOptions options)
        => writer.WriteNumberValue(value);
}
