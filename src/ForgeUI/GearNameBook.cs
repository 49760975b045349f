using System;
using System.Collections.Generic;
using System.Reflection;

namespace ForgeUI;

/// <summary>
/// The gear names mods give, by the game's name they replace. A name is one mod's: another mod
/// giving the same one is refused. <see cref="Display"/> rewrites a text the game shows.
/// </summary>
internal sealed class GearNameBook
{
    private readonly Dictionary<string, GearNameRule> _rules = new(StringComparer.Ordinal);
    private readonly List<GearNameRule> _ordered = new();
    private int _packets;

    internal bool IsEmpty => _rules.Count == 0;

    /// <summary>Whether any name is given by gear packet, so the slots need naming.</summary>
    internal bool HasPackets => _packets > 0;

    /// <summary>A name worded by the mod's texts under <paramref name="key"/>; the problem, or null.</summary>
    internal string Add(object owner, string find, UITexts texts, string key, bool byPacket)
    {
        if (string.IsNullOrEmpty(key)) return $"the text key for '{find}' is empty";
        return Add(owner, find, () => texts.Text(key), byPacket);
    }

    /// <summary>A name worded by the mod's own function; the problem, or null.</summary>
    internal string Add(Assembly owner, string find, Func<string> name, bool byPacket) =>
        Add((object)owner, find, name, byPacket);

    private string Add(object owner, string find, Func<string> words, bool byPacket)
    {
        if (string.IsNullOrWhiteSpace(find)) return "the name to replace is empty";
        if (_rules.TryGetValue(find, out var held))
        {
            if (!Equals(held.Owner, owner)) return $"'{find}' is already renamed by another mod";
            // The same mod naming it again replaces its own words.
            _ordered.Remove(held);
            if (held.ByPacket) _packets--;
        }
        var rule = new GearNameRule(owner, find, words, byPacket);
        _rules[find] = rule;
        _ordered.Add(rule);
        if (byPacket) _packets++;
        return null;
    }

    /// <summary>The rule for a gear packet's name, or null.</summary>
    internal GearNameRule Packet(string name) =>
        name != null && _rules.TryGetValue(name, out var rule) && rule.ByPacket ? rule : null;

    /// <summary>
    /// The text with every given name replaced: the whole text when it is one, else each place it
    /// stands in the text. The very same string when nothing matched.
    /// </summary>
    internal string Display(string shown)
    {
        if (string.IsNullOrEmpty(shown) || _rules.Count == 0) return shown;
        if (_rules.TryGetValue(shown, out var whole))
        {
            var words = whole.Shown;
            return string.Equals(words, shown, StringComparison.Ordinal) ? shown : words;
        }
        var text = shown;
        foreach (var rule in _ordered)
        {
            if (text.IndexOf(rule.Find, StringComparison.Ordinal) < 0) continue;
            var words = rule.Shown;
            // Already showing the words (a name that holds its own replacement) is left alone.
            if (words.IndexOf(rule.Find, StringComparison.Ordinal) >= 0 && text.IndexOf(words, StringComparison.Ordinal) >= 0) continue;
            text = text.Replace(rule.Find, words, StringComparison.Ordinal);
        }
        return string.Equals(text, shown, StringComparison.Ordinal) ? shown : text;
    }
}
