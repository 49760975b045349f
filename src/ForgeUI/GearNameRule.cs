using System;

namespace ForgeUI;

/// <summary>
/// One gear name a mod gives: the name the game shows (a gear packet's public name, or any name on
/// screen), who gave it, and the words shown in its place.
/// </summary>
internal sealed class GearNameRule
{
    private readonly Func<string> _words;

    internal GearNameRule(object owner, string find, Func<string> words, bool byPacket)
    {
        Owner = owner;
        Find = find;
        _words = words;
        ByPacket = byPacket;
    }

    internal object Owner { get; }
    internal string Find { get; }

    /// <summary>Whether <see cref="Find"/> is a gear packet's name, which the slots are named by.</summary>
    internal bool ByPacket { get; }

    /// <summary>The words shown now, in the current language; the game's own name when the mod gives none.</summary>
    internal string Shown
    {
        get
        {
            try
            {
                var words = _words();
                return string.IsNullOrEmpty(words) ? Find : words;
            }
            catch (Exception e)
            {
                Plugin.Error("ui-gear-name-failed", $"The gear name for '{Find}' could not be read; the game's name stays: {e}");
                return Find;
            }
        }
    }
}
