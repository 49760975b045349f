using System.Globalization;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace ForgeVisual;

/// <summary>
/// Reads and writes a <see cref="Look"/> as a line of text.
/// </summary>
/// <remarks>
/// Reflected rather than hand-written: every public instance property with a public get and set is written,
/// so a new field is never silently dropped.
/// Format: <c>{Name=value;Name=value}</c>, nested <c>{...}</c>, arrays as <c>[...]</c>, names are
/// identifiers. Enum values are written numerically so a renamed constant does not orphan a saved look.
/// </remarks>
public static class LookText
{
    /// <summary>Every member is public with a public get and set, so nothing here needs <c>BindingFlags.NonPublic</c>.</summary>
    private static readonly Dictionary<Type, PropertyInfo[]> Properties = new();

    /// <summary>
    /// Invariant culture keeps '.' as the decimal point, so a number never collides with the ','
    /// and ';' separators.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static string Write(object look)
    {
        StringBuilder text = new();
        // A null look is rejected here rather than written as an empty group.
        Write(text, look ?? throw new ArgumentNullException(nameof(look)));
        return text.ToString();
    }

    /// <summary>Returns null on a malformed line, which is logged once.</summary>
    public static T Read<T>(string text) where T : class, new()
    {
        try
        {
            int at = 0;
            // Reading starts at the first character. Anything after the outermost closing brace is
            // never looked at.
            return (T)Read(typeof(T), text, ref at);
        }
        catch (Exception error) when (error is FormatException or IndexOutOfRangeException or ArgumentException)
        {
            // Reported here, once, so that callers need not log it themselves.
            Plugin.Logger.ErrorOnce("visual-look-text-unreadable",
                $"ForgeVisual: a {typeof(T).Name} look could not be read back: {error.Message}");
            return null;
        }
    }

    private static PropertyInfo[] Of(Type type)
    {
        if (Properties.TryGetValue(type, out var found))
        {
            return found;
        }
        List<PropertyInfo> readable = new();
        foreach (PropertyInfo member in type.GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            // CanWrite is also true for a private setter, so GetSetMethod() is what requires a
            // public one. Indexers are left out.
            if (member.CanRead && member.CanWrite && member.GetIndexParameters().Length == 0 && member.GetSetMethod() != null)
            {
                readable.Add(member);
            }
        }
        // Worked out once per type and reused on every later write and read.
        return Properties[type] = readable.ToArray();
    }

    private static void Write(StringBuilder text, object look)
    {
        text.Append('{');
        foreach (PropertyInfo member in Of(look.GetType()))
        {
            object value = member.GetValue(look);
            // Remembered so that a member whose value cannot be written can be cut back out.
            int before = text.Length;
            text.Append(member.Name).Append('=');
            if (!Value(text, value))
            {
                // A member this writer does not know how to write (a delegate, a material) is simply
                // absent, as an unknown member is skipped on read. This drops the name as well, so a
                // reader never sees a name with no value.
                text.Length = before;
                continue;
            }
            text.Append(';');
        }
        text.Append('}');
    }

    /// <summary>Returns false for a type this format does not carry; the caller removes whatever it wrote.</summary>
    private static bool Value(StringBuilder text, object value)
    {
        switch (value)
        {
            case float number:
                // "R" round-trips, so the float read back is the one written.
                text.Append(number.ToString("R", Inv));
                return true;
            case int whole:
                text.Append(whole.ToString(Inv));
                return true;
            case bool on:
                text.Append(on ? '1' : '0');
                return true;
            case Enum choice:
                text.Append(Convert.ToInt32(choice, Inv).ToString(Inv));
                return true;
            case Color color:
                text.Append(color.r.ToString("R", Inv)).Append(',').Append(color.g.ToString("R", Inv)).Append(',').Append(color.b.ToString("R", Inv)).Append(',').Append(color.a.ToString("R", Inv));
                return true;
            case Vector3 direction:
                text.Append(direction.x.ToString("R", Inv)).Append(',').Append(direction.y.ToString("R", Inv)).Append(',').Append(direction.z.ToString("R", Inv));
                return true;
            case SpriteSheet sheet:
                // The reader takes the value up to the next ';', so a sheet name must not contain
                // one.
                text.Append('@').Append(sheet.Name);   // by name, looked up again on read
                return true;
            case Array array when array.GetType().GetElementType() is { } element && element.IsClass && element.Namespace == typeof(LookText).Namespace:
                // Only this namespace's own classes are written; anything else an array can hold
                // is left out rather than written in a form nothing can read back.
                text.Append('[');
                foreach (object item in array)
                {
                    // Null items are left out, so the array read back can be shorter than the one
                    // written.
                    if (item != null)
                    {
                        Write(text, item);
                    }
                }
                text.Append(']');
                return true;
            default:
                return false;
        }
    }

    private static object Read(Type type, string text, ref int at)
    {
        Expect(text, ref at, '{');
        object look = Activator.CreateInstance(type);
        PropertyInfo[] members = Of(type);
        // On a line cut short, indexing past the end throws IndexOutOfRangeException, which
        // Read<T> turns into null.
        while (text[at] != '}')
        {
            // With no '=' left, IndexOf gives -1 and the range throws an ArgumentException, which
            // is also turned into null.
            int equals = text.IndexOf('=', at);
            string name = text[at..equals];
            at = equals + 1;
            // An unknown name leaves member null; its value is still consumed below so reading can
            // go on.
            PropertyInfo member = Array.Find(members, p => p.Name == name);
            if (member != null && member.PropertyType.IsArray)
            {
                Type element = member.PropertyType.GetElementType();
                Expect(text, ref at, '[');
                List<object> items = new();
                while (text[at] != ']')
                {
                    items.Add(Read(element, text, ref at));
                }
                // Steps past the ']' that closes the item list.
                at++;
                Array array = Array.CreateInstance(element, items.Count);
                for (int i = 0; i < items.Count; i++)
                {
                    array.SetValue(items[i], i);
                }
                member.SetValue(look, array);
            }
            else if (text[at] == '[')
            {
                // An array this type does not declare: skip the whole bracketed group rather than parse it.
                int depth = 0;
                // Depth counting skips nested groups whole. For "[{a=[];}]" the depth goes 1, 2,
                // 1, 0 and stops after the outer ']'.
                while (true)
                {
                    if (text[at] == '[') depth++;
                    else if (text[at] == ']' && --depth == 0) { at++; break; }
                    at++;
                }
            }
            else
            {
                int end = text.IndexOf(';', at);
                string value = text[at..end];
                // Left on the ';' so that the shared Expect below consumes it.
                at = end;
                if (member != null)
                {
                    object read = Parse(member.PropertyType, value);
                    // Null leaves the value the constructor set.
                    if (read != null)
                    {
                        member.SetValue(look, read);
                    }
                }
            }
            // Every member, whether scalar or array, is closed by ';'.
            Expect(text, ref at, ';');
        }
        at++;
        return look;
    }

    /// <summary>Returns null for an unknown shape — skipped on read, the same as an unknown name.</summary>
    private static object Parse(Type type, string raw)
    {
        if (type == typeof(float))
        {
            return float.Parse(raw, Inv);
        }
        if (type == typeof(int))
        {
            return int.Parse(raw, Inv);
        }
        if (type == typeof(bool))
        {
            // Anything other than "1" reads as false.
            return raw == "1";
        }
        if (type.IsEnum)
        {
            // Any int is accepted, even one with no matching constant.
            return Enum.ToObject(type, int.Parse(raw, Inv));
        }
        if (type == typeof(SpriteSheet) && raw.StartsWith("@", StringComparison.Ordinal))
        {
            return SpriteSheet.Get(raw[1..]);
        }
        // A Color needs exactly four parts and a Vector3 exactly three; any other count gives
        // null.
        string[] part = raw.Split(',');
        if (type == typeof(Color) && part.Length == 4)
        {
            return new Color(float.Parse(part[0], Inv), float.Parse(part[1], Inv), float.Parse(part[2], Inv), float.Parse(part[3], Inv));
        }
        if (type == typeof(Vector3) && part.Length == 3)
        {
            return new Vector3(float.Parse(part[0], Inv), float.Parse(part[1], Inv), float.Parse(part[2], Inv));
        }
        return null;
    }

    private static void Expect(string text, ref int at, char c)
    {
        if (text[at] != c)
        {
            throw new FormatException($"expected '{c}' at {at}");
        }
        at++;
    }
}
