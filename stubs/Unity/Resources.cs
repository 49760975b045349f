// Stand-in for UnityEngine.Resources, written from ForgeCore's callers.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public static class Resources
{
    /// <summary>Every live object of the type, inactive ones too.</summary>
    public static Il2CppReferenceArray<Object> FindObjectsOfTypeAll(Il2CppSystem.Type type) =>
        Object.LiveObjects().Where(type.ManagedType.IsInstanceOfType).ToArray();
}
