using System;

namespace ForgeUI;

/// <summary>
/// Puts a Harmony patch class into a patch group, whose hooks go on together at the group's first use
/// (<see cref="PatchGroups.Ensure"/>).
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
internal sealed class PatchGroupAttribute : Attribute
{
    internal PatchGroupAttribute(PatchGroup group) => Group = group;

    /// <summary>The group the class belongs to.</summary>
    internal PatchGroup Group { get; }
}
