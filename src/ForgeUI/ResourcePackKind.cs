namespace ForgeUI;

/// <summary>The kind of resource pack a player carries, if any.</summary>
public enum ResourcePackKind : byte { None, Ammo, Tool, Medi, Disinfection }
