namespace ForgeCore;

/// <summary>
/// Pack-item references: a bare `name` is base game; `pack:item` names a pack's own item.
/// </summary>
public static class PackItem
{
    /// <summary>False for a bare name. For `pack:item` sets the non-empty parts; rejects an empty part or a second ':'.</summary>
    public static bool TrySplit(string name, out string pack, out string item)
    {
        pack = item = "";
        if (string.IsNullOrEmpty(name)) return false;
        var colon = name.IndexOf(':');
        // A result of 0 or less covers both no colon (-1) and ":x". A final colon covers "x:".
        // Both count as not split.
        if (colon <= 0 || colon == name.Length - 1) return false;
        // A second colon anywhere, as in "a:b:c", rejects the whole name.
        if (name.IndexOf(':', colon + 1) >= 0) return false;
        pack = name.Substring(0, colon);
        item = name.Substring(colon + 1);
        return true;
    }
}
