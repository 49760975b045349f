namespace ForgeCore;

/// <summary>One game modifier contribution, read back after the game has copied it.</summary>
/// <param name="Original">The owned value, before multiplying modifiers.</param>
/// <param name="Cached">The owned value with this modifier applied.</param>
/// <param name="TimeStamp">The game's clock when the value was last read.</param>
public readonly record struct ModifierReading(float Original, float Cached, float TimeStamp);
