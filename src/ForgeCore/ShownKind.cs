/*
 * Eight byte-backed show kinds, plus ShownPlace for 2D, world or attached placement.
 */
namespace ForgeCore;

public enum ShownKind : byte {
	Play, Line, Hold, HeldLine,
	Release, Beam, Trail, Decal
}

public enum ShownPlace : byte { TwoD, World, Attached }
