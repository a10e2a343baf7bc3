/*
 * Shared System.Text.Json settings: camelCase names on write, case-insensitive names on read,
 * indented output, and DateTime values stored as UTC ISO strings ending in 'Z'. The nullable
 * converter handles JSON null and passes every other value to the non-nullable one.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Torvono.Services;

public sealed class IsoDateConverter : JsonConverter<DateTime>
{
    /// <summary>
    /// A string with no zone is taken as UTC, and one with an offset is shifted to UTC, so the
    /// result is always UTC.
    /// </summary>
    public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => DateTime.Parse(reader.GetString()!, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
    /// <summary>
    /// Fractional seconds are dropped, so a write and read loses sub-second precision.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
}
public sealed class IsoNullableDateConverter : JsonConverter<DateTime?>
{
    static readonly IsoDateConverter Inner = new();
    public override DateTime? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => reader.TokenType == JsonTokenType.Null ? null : Inner.Read(ref reader, typeToConvert, options);
    public override void Write(Utf8JsonWriter writer, DateTime? value, JsonSerializerOptions options)
    {
        if (value is null) writer.WriteNullValue(); else Inner.Write(writer, value.Value, options);
    }
}
public static class Json
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,   // payload contract is camelCase
        PropertyNameCaseInsensitive = true,                  // reader is tolerant
        WriteIndented = true,
        Converters = { new IsoDateConverter(), new IsoNullableDateConverter() },
    };
}
