/*
 * Reads typed fields from System.Text.Json elements and throws a StrictJsonException that names
 * the failing field as prefix plus field name, for example "weapon.damage". Each reader either
 * returns the field's fallback when the field is absent or, with a null fallback, treats it as
 * required, then checks kind, range and content. OnlyKnown, FirstUnknownOrRepeated and
 * UniqueMembers reject unknown or repeated keys, which JsonDocument keeps instead of merging.
 * NamespacedId checks dotted ids. Canonical writes one normalized text per JSON value, so equal
 * content with different member order, spacing or number spelling gives the same string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ForgeCore;

/// <summary>Typed JSON field reads whose failures name the field.</summary>
public static class StrictJson
{
    /// <summary>
    /// The name must be a JSON string that is not blank and has at most 256 characters. A missing
    /// name, a number or an over-long string all throw InvalidDataException, and id appears only in
    /// the message.
    /// </summary>
    public static string BlockName(JsonObject data, string id)
    {
        ArgumentNullException.ThrowIfNull(data);
        return data["name"] is JsonValue node && node.TryGetValue(out string? value) &&
            !string.IsNullOrWhiteSpace(value) && value.Length <= 256
                ? value
                : throw new InvalidDataException($"Block {id} has no readable name (1-256 characters).");
    }

    /// <summary>
    /// Closed object: only the listed (or also allowed) names, once each.
    /// </summary>
    public static void OnlyKnown(JsonElement value, string prefix, string[] known, string[]? alsoAllowed = null, string? owner = null)
    {
        // The kind is checked first because EnumerateObject throws on non-objects. TrimEnd turns a
        // prefix such as "weapon." into the path "weapon".
        if (value.ValueKind != JsonValueKind.Object)
            throw new StrictJsonException(prefix.TrimEnd('.'), "must be an object.");
        HashSet<string> used = new(StringComparer.Ordinal);
        foreach (JsonProperty property in value.EnumerateObject())
        {
            // A name passes if it appears in known or in alsoAllowed, but the error message lists
            // only the known names.
            if (Array.IndexOf(known, property.Name) < 0 && (alsoAllowed == null || Array.IndexOf(alsoAllowed, property.Name) < 0))
                throw new StrictJsonException(prefix + property.Name, "unknown field" + (owner == null ? "" : $" for {owner}") + $" (known: {string.Join(", ", known)}).");
            // Comparison is ordinal, so "Name" and "name" are different keys. A repeat of the same
            // key is caught here because JsonElement enumerates every occurrence.
            if (!used.Add(property.Name))
                throw new StrictJsonException(prefix + property.Name, "duplicate field.");
        }
    }

    /// <summary>The name of the first unknown or repeated key, or null.</summary>
    public static string? FirstUnknownOrRepeated(JsonElement value, string[] known)
    {
        // Unlike OnlyKnown there is no kind check, so a non-object value makes EnumerateObject
        // throw. The result is the first offender in document order, and an empty object gives
        // null.
        HashSet<string> used = new(StringComparer.Ordinal);
        foreach (JsonProperty property in value.EnumerateObject())
            if (Array.IndexOf(known, property.Name) < 0 || !used.Add(property.Name))
                return property.Name;
        return null;
    }

    /// <summary>
    /// Refuses a repeated member name in any object, at any depth.
    /// </summary>
    public static void UniqueMembers(JsonElement value, string prefix = "")
    {
        // Scalars need no check. Array elements keep the parent prefix without an index, so a
        // repeat inside [{"a":1,"a":2}] is reported at prefix plus "a".
        if (value.ValueKind == JsonValueKind.Object)
        {
            HashSet<string> names = new(StringComparer.Ordinal);
            foreach (JsonProperty item in value.EnumerateObject())
            {
                if (!names.Add(item.Name))
                    throw new StrictJsonException(prefix + item.Name, "duplicate field.");
                // Each value is walked right after its key is added, so nested repeats come first:
                // {"a":{"b":1,"b":2},"a":3} reports "a.b", not "a".
                UniqueMembers(item.Value, prefix + item.Name + ".");
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
            foreach (JsonElement item in value.EnumerateArray())
                UniqueMembers(item, prefix);
    }

    /// <summary>
    /// An absent field, a JSON null and any non-object value all produce the same error.
    /// </summary>
    public static JsonElement Object(JsonElement value, string prefix, string field) =>
        value.TryGetProperty(field, out JsonElement present) && present.ValueKind == JsonValueKind.Object ? present :
        throw new StrictJsonException(prefix + field, "is required and must be an object.");

    /// <summary>True for finite JSON numbers; the number is 0 when the value is not one.</summary>
    public static bool Finite(JsonElement value, out double number) =>
        (number = value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out number) ? number : 0) is var _ &&
        value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out number) && double.IsFinite(number);

    /// <summary>
    /// The fallback is returned as given, without a range check. A field that is present but null
    /// is not treated as absent and fails as not a finite number. Bounds are inclusive: with 0..1,
    /// a value of 1.5 throws "1.5 is outside 0..1."
    /// </summary>
    public static double Number(JsonElement value, string prefix, string field, double? fallback, double min, double max)
    {
        if (!value.TryGetProperty(field, out JsonElement present))
            return fallback ?? throw new StrictJsonException(prefix + field, "is required.");
        return Finite(present, out double number)
            ? InRange(number, prefix + field, min, max)
            : throw new StrictJsonException(prefix + field, "must be a finite number.");
    }

    /// <summary>
    /// The result is a double that holds a whole number. Math.Floor makes 3.0 and 1e2 (100) pass
    /// and 2.5 fail. Like Number, the fallback skips the checks.
    /// </summary>
    public static double Integer(JsonElement value, string prefix, string field, double? fallback, double min, double max)
    {
        if (!value.TryGetProperty(field, out JsonElement present))
            return fallback ?? throw new StrictJsonException(prefix + field, "is required.");
        if (!Finite(present, out double number))
            throw new StrictJsonException(prefix + field, "must be a finite number.");
        if (Math.Floor(number) != number)
            throw new StrictJsonException(prefix + field, "must be a whole number.");
        return InRange(number, prefix + field, min, max);
    }

    /// <summary>
    /// Blank or whitespace-only text is rejected, while a fallback is returned unchecked.
    /// </summary>
    public static string String(JsonElement value, string prefix, string field, string? fallback)
    {
        if (!value.TryGetProperty(field, out JsonElement present))
            return fallback ?? throw new StrictJsonException(prefix + field, "is required.");
        if (present.ValueKind != JsonValueKind.String)
            throw new StrictJsonException(prefix + field, "must be a string.");
        return present.GetString() is { } text && !string.IsNullOrWhiteSpace(text)
            ? text
            : throw new StrictJsonException(prefix + field, "must not be empty.");
    }

    /// <summary>
    /// Because the fallback defaults to false, the field is optional unless a caller passes null.
    /// The strings "true" and "false" are rejected because only JSON booleans count.
    /// </summary>
    public static bool Bool(JsonElement value, string prefix, string field, bool? fallback = false)
    {
        if (!value.TryGetProperty(field, out JsonElement present))
            return fallback ?? throw new StrictJsonException(prefix + field, "is required.");
        return present.ValueKind is JsonValueKind.True or JsonValueKind.False ? present.GetBoolean()
            : throw new StrictJsonException(prefix + field, "must be true or false.");
    }

    /// <summary>
    /// A required string naming one of the enum's members exactly: no case folding, no numbers,
    /// no undefined values.
    /// </summary>
    public static T Enum<T>(JsonElement value, string prefix, string field) where T : struct, System.Enum
    {
        // The member list is built up front so that both error messages can show the allowed
        // names.
        string names = string.Join(", ", System.Enum.GetNames(typeof(T)));
        if (!value.TryGetProperty(field, out JsonElement present) || present.ValueKind != JsonValueKind.String)
            throw new StrictJsonException(prefix + field, $"is required: one of {names}.");
        string text = present.GetString()!;
        // TryParse also accepts numeric text and comma-joined flag names, so two further checks
        // follow. IsDefined rejects undefined numbers and flag combinations, and the text must
        // equal result.ToString(). For example, "1" for EnemyAlert parses to Sleeping but fails
        // that comparison. Where two names share a value, only the one ToString returns is
        // accepted.
        return System.Enum.TryParse(text, out T result) && System.Enum.IsDefined(result) && text == result.ToString()
            ? result
            : throw new StrictJsonException(prefix + field, $"'{text}' is not one of {names}.");
    }

    /// <summary>A block reference: a persistentID or a block name.</summary>
    public static (uint? Id, string? Name) Reference(JsonElement value, string prefix, string field)
    {
        if (!value.TryGetProperty(field, out JsonElement property))
            throw new StrictJsonException(prefix + field, "is required (a persistentID number or a block name).");
        // Numbers must fit a uint, so negative, fractional or larger values fall through and, not
        // being strings, throw.
        if (property.ValueKind == JsonValueKind.Number && property.TryGetUInt32(out uint id))
            return (id, null);
        // Only the empty string is refused here; whitespace-only names are returned as they are.
        return property.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(property.GetString())
            ? (null, property.GetString())
            : throw new StrictJsonException(prefix + field, "must be a persistentID number or a block name.");
    }

    /// <summary>Dot-separated non-empty segments of lowercase letters, digits, '-' and '_'; strict ids may not start a
    /// segment with '-' or '_', non-strict ids also accept uppercase letters.</summary>
    public static bool NamespacedId(string id, int minSegments, bool strict)
    {
        // segments counts dot-separated parts and run counts the characters of the current part.
        // For example, "core.audio-fx" in strict mode ends with segments 2 and run 8, so it passes
        // when minSegments is 2 or less.
        int segments = 1, run = 0;
        foreach (char c in id)
            if (c == '.')
            {
                // A leading dot or two dots in a row leave an empty segment, so the id is refused
                // at once.
                if (run == 0) return false;
                segments++; run = 0;
            }
            else if (c is (>= 'a' and <= 'z') or (>= '0' and <= '9') ||
                (!strict && c is (>= 'A' and <= 'Z')) || ((run > 0 || !strict) && c is '-' or '_'))
                run++;
            else return false;
        // run > 0 rejects the empty string and a trailing dot.
        return run > 0 && segments >= minSegments;
    }

    /// <summary>
    /// The bounds and the value are formatted with the invariant culture, so the message always
    /// uses '.' as the decimal point.
    /// </summary>
    private static double InRange(double number, string field, double min, double max) =>
        number >= min && number <= max ? number : throw new StrictJsonException(field, $"{number.ToString(CultureInfo.InvariantCulture)} is outside {min.ToString(CultureInfo.InvariantCulture)}..{max.ToString(CultureInfo.InvariantCulture)}.");

    /// <summary>Canonical text: member names sorted ordinally at every depth, no insignificant whitespace,
    /// numbers reduced to their shortest digits and exponent, strings escaped by JsonSerializer.</summary>
    public static string Canonical(JsonElement value)
    {
        StringBuilder text = new();
        Write(text, value);
        return text.ToString();
    }

    private static void Write(StringBuilder text, JsonElement value)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
                // Members are sorted by ordinal UTF-16 comparison of their names, while arrays
                // keep their element order.
                List<JsonProperty> members = new();
                foreach (JsonProperty item in value.EnumerateObject()) members.Add(item);
                members.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
                text.Append('{');
                for (int i = 0; i < members.Count; i++)
                {
                    if (i > 0) text.Append(',');
                    // Names and strings are re-encoded by JsonSerializer, so escaping follows its
                    // default encoder rather than the source text.
                    text.Append(JsonSerializer.Serialize(members[i].Name)).Append(':');
                    Write(text, members[i].Value);
                }
                text.Append('}');
                break;
            case JsonValueKind.Array:
                text.Append('[');
                int count = 0;
                foreach (JsonElement item in value.EnumerateArray())
                {
                    if (count++ > 0) text.Append(',');
                    Write(text, item);
                }
                text.Append(']');
                break;
            case JsonValueKind.Number:
                // The raw text is used rather than a double, so digits beyond double precision
                // stay exact.
                text.Append(CanonicalNumber(value.GetRawText()));
                break;
            case JsonValueKind.String:
                text.Append(JsonSerializer.Serialize(value.GetString()));
                break;
            default: text.Append(value.GetRawText()); break; // true, false, null
        }
    }

    /// <summary>One shortest decimal: the digits with the exponent moved, trailing zero digits removed through the exponent.</summary>
    private static string CanonicalNumber(string raw)
    {
        int split = raw.IndexOfAny(new[] { 'e', 'E' });
        string mantissa = split < 0 ? raw : raw[..split];
        // The exponent is parsed as a BigInteger, so very large exponents cannot overflow, and
        // AllowLeadingSign accepts both "e+5" and "e-5".
        BigInteger scale = split < 0 ? BigInteger.Zero : BigInteger.Parse(raw[(split + 1)..], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
        int dot = mantissa.IndexOf('.');
        // Every digit after the dot lowers the exponent by one. Trace "-12.500e3": scale 3 - 3 =
        // 0, digits "12500", three trailing zeros removed give "125" with scale 2, so the result
        // is "-125e2".
        if (dot >= 0) scale -= mantissa.Length - dot - 1;
        bool negative = mantissa[0] == '-';
        string digits = mantissa.Replace(".", "").TrimStart('-', '0');
        // An all-zero value such as "0.0" or "-0" becomes "0", so negative zero loses its sign.
        if (digits.Length == 0) return "0";
        string shortDigits = digits.TrimEnd('0');
        scale += digits.Length - shortDigits.Length;
        return (negative ? "-" : "") + shortDigits + (scale.IsZero ? "" : "e" + scale.ToString(CultureInfo.InvariantCulture));
    }
}
