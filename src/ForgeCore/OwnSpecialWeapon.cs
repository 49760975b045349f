namespace ForgeCore;

// The player's own special weapon as remembered by the slot: its gear, the gear's checksum,
// and the ammunition it had when it left.
public sealed record OwnSpecialWeapon(string GearJson, uint Checksum, int Clip, float Pool);
