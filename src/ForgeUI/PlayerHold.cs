namespace ForgeUI;

/// <summary>What holds a player: nothing, a stun, or a grab by an enemy.</summary>
public enum PlayerHold : byte { None, Stunned, Grabbed }
