namespace ForgeCore;

/// <summary>
/// What may go into a registered name, and the split every registered name shares.
///
/// Letters, digits and <c>_</c> or <c>-</c> in the pack, and <c>.</c> as well in the item, so a
/// name is still told apart at its split into pack and item. The rule is plain code rather than
/// a regex.
/// </summary>
internal static class PackNames
{
    /// <summary>
    /// What is wrong with a pack's name, or null when nothing is.
    /// </summary>
    internal static string? CheckPack(string pack)
    {
        // Null is reported the same way as empty.
        if (string.IsNullOrEmpty(pack))
        {
            return "the pack name is empty";
        }

        // A pack's own name may not carry a `.`; an item's name may.
        foreach (var c in pack)
        {
            // IsNameChar admits '.', so the pack has to exclude it here.
            if (!IsNameChar(c) || c == '.')
            {
                return $"the pack name '{pack}' may only hold letters, digits, '_' and '-'";
            }
        }

        return null;
    }

    /// <summary>
    /// What is wrong with an item's own name: empty, or holding anything but a letter, a digit,
    /// <c>_</c>, <c>-</c> or <c>.</c>. <paramref name="noun"/> names what the item is in the
    /// message. Null when nothing is.
    /// </summary>
    internal static string? CheckItem(string item, string noun)
    {
        if (string.IsNullOrEmpty(item))
        {
            return $"the {noun} name is empty";
        }

        foreach (var c in item)
        {
            if (!IsNameChar(c))
            {
                return $"the {noun} name '{item}' may only hold letters, digits, '_', '-' and '.'";
            }
        }

        return null;
    }

    /// <summary>
    /// Whether a name splits into a pack and an item, and which failure stopped it otherwise.
    /// The item is checked before the pack.
    /// </summary>
    internal static bool TrySplit(string name, string noun, out string pack, out string item, out string why)
    {
        // An empty name gets its own message. Any other failure reports the expected Pack:item
        // form.
        if (!PackItem.TrySplit(name, out pack, out item))
        {
            why = string.IsNullOrEmpty(name) ? $"the {noun} name is empty" : $"'{name}' is not Pack:item";
            return false;
        }

        // The item is checked first, so a name that is bad in both parts reports the item's fault.
        why = CheckItem(item, noun) ?? CheckPack(pack);
        return why is null;
    }

    /// <summary>
    /// ASCII only: char.IsLetter would also admit non-ASCII letters.
    /// </summary>
    private static bool IsNameChar(char c) =>
        c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '_' or '-' or '.';
}
