namespace ForgeCore;

/// <summary>
/// The one pack->id mapping. Authority: specs/conventions.md (ChippedMod).
/// </summary>
public static class PackItem
{
    /// <summary>
    /// "pack:item" -> both halves; false for anything else, and for an empty half.
    /// </summary>
    public static bool TrySplit(string? name, out string pack, out string item)
    {
        // Outs are empty strings, never null, even on failure.
        pack = item = "";
        if (string.IsNullOrEmpty(name))
        {
            return false;
        }

        var colon = name.IndexOf(':');
        // Rejects a leading colon (empty pack), a trailing colon (empty item) and any second
        // colon, so "a:b:c" fails rather than splitting.
        if (colon <= 0 || colon == name.Length - 1 || name.IndexOf(':', colon + 1) >= 0)
        {
            return false;
        }

        pack = name[..colon];
        item = name[(colon + 1)..];
        return true;
    }
}
