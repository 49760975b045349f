namespace ForgeUI;

/// <summary>Where a teammate tag shows: on the teammate's overhead marker line, or at the left of their row in the teammates list.</summary>
public enum TeammateTagPlace : byte { Overhead, Left }
