/*
 * Lets the JSON serializer accept loosely typed fields. The int, long and double converters all go
 * through Flexible.Number, which turns the current token into a double, and each then narrows that
 * result. The bool converter reads its own token, and any other token kind ends the read with a
 * JsonException.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EldaTor.Services;

/// <summary>
/// Numbers and flags may arrive as JSON numbers, numeric strings or booleans; each converter reads
/// all three and writes the plain JSON form.
/// </summary>
internal sealed class FlexibleIntConverter : JsonConverter<int>
{
    /// <summary>
    /// The double is cast, so a fraction is cut toward zero: "7.9" reads as 7 and -2.5 as -2.
    /// </summary>
    public override int Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => (int)Flexible.Number(ref reader);

    public override void Write(Utf8JsonWriter writer, int value, JsonSerializerOptions options) => writer.WriteNumberValue(value);
}

internal sealed class FlexibleLongConverter : JsonConverter<long>
{
    public override long Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => (long)Flexible.Number(ref reader);

    public override void Write(Utf8JsonWriter writer, long value, JsonSerializerOptions options) => writer.WriteNumberValue(value);
}

internal sealed class FlexibleDoubleConverter : JsonConverter<double>
{
    public override double Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => Flexible.Number(ref reader);

    public override void Write(Utf8JsonWriter writer, double value, JsonSerializerOptions options) => writer.WriteNumberValue(value);
}

internal sealed class FlexibleBoolConverter : JsonConverter<bool>
{
    /// <summary>
    /// Any nonzero number is true, so 0.5 reads as true. Strings are trimmed and lowercased first,
    /// so " TRUE " is true, while "yes" throws. A null token falls to the last arm and throws.
    /// </summary>
    public override bool Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => reader.TokenType switch
    {
        JsonTokenType.True => true,
        JsonTokenType.False => false,
        JsonTokenType.Number => reader.GetDouble() != 0,
        JsonTokenType.String => reader.GetString()?.Trim().ToLowerInvariant() switch
        {
            "true" or "1" => true,
            "false" or "0" or "" => false,
            var s => throw new JsonException($"not a bool: {s}"),
        },
        _ => throw new JsonException($"not a bool: {reader.TokenType}"),
    };

    public override void Write(Utf8JsonWriter writer, bool value, JsonSerializerOptions options) => writer.WriteBooleanValue(value);
}

/// <summary>
/// The whitespace test runs before parsing, so "  " gives 0 rather than an error. With the
/// invariant culture "1e3" parses as 1000, while "1,5" fails and throws.
/// </summary>
internal static class Flexible
{
    /// <summary>A number, a numeric string (an empty one reads as 0) or a bool as 1 or 0.</summary>
    public static double Number(ref Utf8JsonReader reader) => reader.TokenType switch
    {
        JsonTokenType.Number => reader.GetDouble(),
        JsonTokenType.True => 1,
        JsonTokenType.False => 0,
        JsonTokenType.String when string.IsNullOrWhiteSpace(reader.GetString()) => 0,
        JsonTokenType.String when double.TryParse(reader.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) => d,
        _ => throw new JsonException($"not a number: {reader.TokenType}"),
    };
}
