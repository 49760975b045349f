namespace ForgeUI;

/// <summary>One icon the book accepted: its full name, its pack, the mod that owns it, and where its picture came from.</summary>
internal readonly record struct IconEntry(string Name, string Pack, string Owner, string Path);
