/*
 * Byte-backed pose event in which Start is zero and Stop is one.
 */
namespace ForgeCore;

public enum ShownPoseKind : byte { Start, Stop }
