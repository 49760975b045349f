/*
 * Byte-backed model event that is Spawned, Hidden or Shown, with Spawned as the default.
 */
namespace ForgeCore;

public enum ShownModelKind : byte { Spawned, Hidden, Shown }
