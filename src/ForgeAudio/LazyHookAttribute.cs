namespace ForgeAudio;

/// <summary>Marks a patch class as installed only when its hook group is first needed.</summary>
[AttributeUsage(AttributeTargets.Class)]
sealed class LazyHookAttribute : Attribute
{
    /// <summary>
    /// Plugin's hook groups read this to decide when the class is patched.
    /// </summary>
    public LazyHookAttribute(HookGroup group) { Group = group; }
    internal HookGroup Group { get; }
}
