using System.Globalization;
using System.Numerics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ForgeCore;

/// <summary>
/// A rejection that names the field at fault, so the validator's diagnostic is
/// that field's path, not the enum's whole list. <c>field</c> is a path such as
/// <c>defaultColours[2].presetToken</c> - one read of the error makes the
/// consumer correct.
/// </summary>
public class StrictJsonException : Exception
{
    public StrictJsonException(string field, string message) : base(message) => Field = field;

    public string Field { get; }
}

/// <summary>
/// Strict manifest reading: unknown fields are refused - never ignored, and
/// never trusted (specs/conventions.md, specs/skin-packs.md #manifest,
/// specs/consumer.md#source). One type so the validator and the consumer enforce
/// the same rule.
/// </summary>
public static class StrictJson
{
    /// <summary>
    /// Readable metadata on a resource block, not a reference to anything. A
    /// document that declares it states what it used - which colour, which
    /// texture, which lens and why - so breaking one later is the creator's
    /// decision rather than the game's surprise.
    ///
    /// Free-standing, NOT a member of ForgeStrictFields.PerKnownType. That list
    /// is the argument names HAS records uses to rename a BlockID, and adding
    /// "name" there would rename every block to itself on the first HAS edit that
    /// touches an unnamed one, which is every block, because the round trip
    /// writes all the arguments back out.
    ///
    /// One spelling, because every reader goes through here; the CLI readers do
    /// not need the Mod farm, and do not take a Mod project to get it.
    /// </summary>
    public static string BlockName(JsonObject data, string id)
    {
        ArgumentNullException.ThrowIfNull(data);
        // The name must be a JSON string; a number or an object fails as a missing name.
        if (data["name"] is not JsonValue scalar
            || !scalar.TryGetValue<string>(out var value)
            || string.IsNullOrWhiteSpace(value)
            || value.Length > 256)
        {
            throw new InvalidDataException("Block " + id + " has no readable name (1-256 characters).");
        }

        return value;
    }

    public static void OnlyKnown(JsonElement value, string prefix, string[] known, string[]? alsoAllowed = null, string? owner = null)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            // The prefix is passed ending in '.', so trimming it names the object itself, e.g.
            // "colours." becomes "colours".
            throw new StrictJsonException(prefix.TrimEnd('.'), "must be an object.");
        }

        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in value.EnumerateObject())
        {
            // A name in alsoAllowed is accepted but left out of the "known" list the message
            // prints.
            if (Array.IndexOf(known, property.Name) < 0 &&
                (alsoAllowed is null || Array.IndexOf(alsoAllowed, property.Name) < 0))
            {
                throw new StrictJsonException(prefix + property.Name, "unknown field" +
                    (owner is null ? "" : " for " + owner) + " (known: " + string.Join(", ", known) + ").");
            }

            // The unknown check runs first, so a repeated unknown field is reported as unknown,
            // not duplicate.
            if (!seen.Add(property.Name))
            {
                throw new StrictJsonException(prefix + property.Name, "duplicate field.");
            }
        }
    }

    /// <summary>
    /// The first problem in an object that never fails outright, because the
    /// caller converts that problem rather than reporting it - a material's
    /// unknown field is copied forward, and a repeated one keeps its first
    /// value. Names the field OnlyKnown would have reported, so the reaction is
    /// the only thing that differs.
    /// </summary>
    public static string? FirstUnknownOrRepeated(JsonElement value, string[] known)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var field in value.EnumerateObject())
        {
            // Same order as OnlyKnown: the first field that is unknown or a second occurrence is
            // returned, so both report the same name.
            if (Array.IndexOf(known, field.Name) < 0 || !seen.Add(field.Name))
            {
                return field.Name;
            }
        }

        return null;
    }

    /// <summary>
    /// Rejects a duplicate member at any depth, naming the member's path. Run on
    /// the manifest BEFORE trusting OnlyKnown/Schema, which first-wins duplicates
    /// through ContainsKey and would otherwise accept a colliding document.
    /// Authority: specs/conventions.md.
    /// </summary>
    public static void UniqueMembers(JsonElement value, string prefix = "")
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var member in value.EnumerateObject())
            {
                if (!seen.Add(member.Name))
                {
                    throw new StrictJsonException(prefix + member.Name, "duplicate field.");
                }

                // A nested path is joined with '.', so a duplicate deep down reads as "a.b.c".
                UniqueMembers(member.Value, prefix + member.Name + ".");
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
        {
            foreach (var element in value.EnumerateArray())
            {
                // Array elements share the array's prefix, so a duplicate inside an element gives
                // no index in the path.
                UniqueMembers(element, prefix);
            }
        }
    }

    public static JsonElement Object(JsonElement value, string prefix, string field)
    {
        // If the field repeats, TryGetProperty picks one occurrence, which is why UniqueMembers
        // has to run first.
        if (!value.TryGetProperty(field, out var child) || child.ValueKind != JsonValueKind.Object)
        {
            throw new StrictJsonException(prefix + field, "is required and must be an object.");
        }

        return child;
    }

    /// <summary>A plain finite number: no string coercion, no bool/null coercion.</summary>
    public static bool Finite(JsonElement value, out double number)
    {
        number = 0;
        // TryGetDouble already fails on a value outside double's range; the finite check is a
        // further guard.
        return value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out number) && double.IsFinite(number);
    }

    public static double Number(JsonElement value, string prefix, string field, double? fallback, double min, double max)
    {
        if (!value.TryGetProperty(field, out var child))
        {
            // A present field is never replaced by the fallback; only a missing one is.
            return fallback ?? throw new StrictJsonException(prefix + field, "is required.");
        }

        if (!Finite(child, out var number))
        {
            throw new StrictJsonException(prefix + field, "must be a finite number.");
        }

        return InRange(number, prefix + field, min, max);
    }

    public static double Integer(JsonElement value, string prefix, string field, double? fallback, double min, double max)
    {
        if (!value.TryGetProperty(field, out var child))
        {
            return fallback ?? throw new StrictJsonException(prefix + field, "is required.");
        }

        if (!Finite(child, out var number))
        {
            throw new StrictJsonException(prefix + field, "must be a finite number.");
        }

        // Checked on the parsed double, so 2.0 counts as whole, and a huge integer beyond 2^53 may
        // already be rounded.
        if (Math.Floor(number) != number)
        {
            throw new StrictJsonException(prefix + field, "must be a whole number.");
        }

        return InRange(number, prefix + field, min, max);
    }

    /// <summary>Required (fallback null) or fallback-with-default; non-empty string.</summary>
    public static string String(JsonElement value, string prefix, string field, string? fallback)
    {
        if (!value.TryGetProperty(field, out var child))
        {
            return fallback ?? throw new StrictJsonException(prefix + field, "is required.");
        }

        if (child.ValueKind != JsonValueKind.String)
        {
            throw new StrictJsonException(prefix + field, "must be a string.");
        }

        var text = child.GetString();
        // Whitespace-only text is refused like empty text; the text is returned untrimmed.
        return string.IsNullOrWhiteSpace(text) ? throw new StrictJsonException(prefix + field, "must not be empty.") : text;
    }

    public static bool Bool(JsonElement value, string prefix, string field, bool? fallback)
    {
        if (!value.TryGetProperty(field, out var child))
        {
            return fallback ?? throw new StrictJsonException(prefix + field, "is required.");
        }

        return child.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? child.GetBoolean()
            : throw new StrictJsonException(prefix + field, "must be true or false.");
    }

    /// <summary>An enum field from a fixed word set; the fields are required.</summary>
    public static T Enum<T>(JsonElement value, string prefix, string field) where T : struct, System.Enum
    {
        var words = string.Join(", ", System.Enum.GetNames(typeof(T)));
        if (!value.TryGetProperty(field, out var child) || child.ValueKind != JsonValueKind.String)
        {
            throw new StrictJsonException(prefix + field, "is required: one of " + words + ".");
        }

        // Not null: the value kind has been checked to be a string.
        var text = child.GetString()!;

        // Enum.TryParse accepts any case and a numeral, which is not "the fixed
        // word set" this says, and casing is what the map citizen's reader
        // folds one step at a time off the wire format.
        if (!System.Enum.TryParse<T>(text, false, out var parsed) || !System.Enum.IsDefined(typeof(T), parsed) || text != parsed.ToString())
        {
            throw new StrictJsonException(prefix + field, "'" + text + "' is not one of " + words + ".");
        }

        return parsed;
    }

    /// <summary>
    /// A block reference the consumer resolves: its persistentID (the decimal
    /// number in the export's reference header) or, where the game gave the
    /// block no persistentID, its name.
    /// Authority: specs/skin-packs.md #manifest, specs/consumer.md#source.
    /// </summary>
    public static (uint? id, string? name) Reference(JsonElement value, string prefix, string field)
    {
        if (!value.TryGetProperty(field, out var child))
        {
            throw new StrictJsonException(prefix + field, "is required (a persistentID number or a block name).");
        }

        // A negative, fractional or over-2^32 number is not a uint, falls through, and is refused,
        // not read as a name.
        return child.ValueKind == JsonValueKind.Number && child.TryGetUInt32(out var id)
            ? (id, null)
            : child.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(child.GetString())
            ? (null, child.GetString()!)
            : throw new StrictJsonException(prefix + field, "must be a persistentID number or a block name.");
    }

    /// <summary>
    /// Inclusive at both ends; NaN cannot arrive because callers check Finite first.
    /// </summary>
    private static double InRange(double number, string field, double min, double max) =>
        number >= min && number <= max
            ? number
            : throw new StrictJsonException(field, number.ToString(CultureInfo.InvariantCulture) + " is outside " +
                                                   min.ToString(CultureInfo.InvariantCulture) + ".." + max.ToString(CultureInfo.InvariantCulture) + ".");

    /// <summary>
    /// Canonical JSON for hashing: object keys sorted by ordinal name at every
    /// depth, arrays in order, no whitespace, numbers normalised (integral
    /// becomes an integer, the rest round-trips). Strings are re-escaped by the
    /// serializer; booleans and nulls keep their JSON spelling unchanged.
    ///
    /// Version 1 of the whole repo. Standard JSON cannot request this key order,
    /// and this hash gates the identity a pack is stored by, so the property
    /// order here MUST be able to be re-created exactly in any reader.
    /// Authority: specs/conventions.md.
    /// </summary>
    public static string Canonical(JsonElement value)
    {
        var text = new StringBuilder();
        Write(text, value);
        return text.ToString();
    }

    private static void Write(StringBuilder text, JsonElement value)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
                var members = new List<JsonProperty>();
                foreach (var member in value.EnumerateObject())
                {
                    members.Add(member);
                }

                // Ordinal compare sorts by UTF-16 code unit, so "B" comes before "a"; another
                // reader must sort the same way to get the same hash.
                members.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
                text.Append('{');
                for (var index = 0; index < members.Count; index++)
                {
                    if (index > 0)
                    {
                        text.Append(',');
                    }

                    // Names go through the serializer so escaping matches that of string values.
                    text.Append(JsonSerializer.Serialize(members[index].Name)).Append(':');
                    Write(text, members[index].Value);
                }

                text.Append('}');
                break;

            case JsonValueKind.Array:
                text.Append('[');
                var count = 0;
                foreach (var element in value.EnumerateArray())
                {
                    if (count++ > 0)
                    {
                        text.Append(',');
                    }

                    Write(text, element);
                }

                text.Append(']');
                break;

            case JsonValueKind.Number:
                // Uses the raw text, not the double, so digits beyond double precision still reach
                // the hash.
                text.Append(CanonicalNumber(value.GetRawText()));
                break;

            case JsonValueKind.String:
                text.Append(JsonSerializer.Serialize(value.GetString()));
                break;

            default:
                // Only true, false and null come here, and their raw text has a single spelling.
                text.Append(value.GetRawText());
                break;
        }
    }

    /// <summary>
    /// Numbers have more than one JSON spelling, and the hash cannot depend on
    /// which one a producer picked. Two numbers are equal iff their digits and
    /// their place are equal once trailing zeros are dropped, so: parse the
    /// decimal, re-emit the digits minimal, carry the place as a power of ten.
    ///
    /// This also means the hash throws out nothing the emitter cannot write
    /// back. Double.ToString() emits 1E-05, which is not a JSON number, so the
    /// hash used to disagree with the bytes it indexed as soon as a manifest
    /// carried a small enough value to need exponent notation. Small numbers
    /// are exactly what mod config looks like.
    ///
    /// BigInteger, because an exponent is allowed to be any JSON integer and a
    /// long's silent wrap is how one goes bad: it printed "0" back, so the hash
    /// did not move and the cache then served a different pack under identical
    /// bytes.
    /// </summary>
    private static string CanonicalNumber(string raw)
    {
        var split = raw.IndexOfAny(new[] { 'e', 'E' });
        var number = split < 0 ? raw : raw[..split];
        // The exponent is taken from the raw text, so a huge one such as 1e999999999999 does not
        // overflow.
        var exponent = split < 0 ? BigInteger.Zero : BigInteger.Parse(raw[(split + 1)..], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);

        var point = number.IndexOf('.');
        if (point >= 0)
        {
            // Every digit after the point moves the place one down: "1.50" gives digits 150 and
            // exponent -2.
            exponent -= number.Length - point - 1;
        }

        var negative = number[0] == '-';
        // Leading zeros are dropped: "0.0012" gives digits "12" and exponent -4, written "12e-4".
        var digits = number.Replace(".", "").TrimStart('-', '0');
        if (digits.Length == 0)
        {
            // Any zero, including "-0" and "0.0e5", becomes "0", so the sign of zero is lost.
            return "0";
        }

        var trimmed = digits.TrimEnd('0');
        // Trailing zeros move into the exponent: "1500" gives "15e2" and "1.50" gives "15e-1",
        // both spellings of equal values.
        exponent += digits.Length - trimmed.Length;
        return (negative ? "-" : "") + trimmed + (exponent.IsZero ? "" : "e" + exponent.ToString(CultureInfo.InvariantCulture));
    }
}
