namespace ForgeUI;

/// <summary>What a resupply the local player received was: ammunition, medical, or the tool's refill.</summary>
public enum ResupplyKind : byte { Ammo, Medi, Tool }
