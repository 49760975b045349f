using System.Reflection;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime;

namespace ForgeCore;

/// <summary>
/// Resolution of the HarmonySupport trampoline generator and original-copy member that the by-reference
/// repair depends on. Both are private members of <c>Il2CppDetourMethodPatcher</c>
/// (<c>GenerateNativeToManagedTrampoline</c>, <c>CopyOriginal</c>); they are only resolved when the
/// loaded support module is the pinned one.
/// </summary>
internal static class HookBridgeBackend
{
    /// <summary>Module version id of the only support build the by-reference repair accepts.</summary>
    private static readonly Guid PinnedSupport = new("7e35e396-35f6-4f3d-8c58-5682870d6b42");

    /// <summary>
    /// <c>Il2CppDetourMethodPatcher.GenerateNativeToManagedTrampoline</c>, or <c>null</c> when the pinned
    /// support module is not the one loaded.
    /// </summary>
    internal static MethodInfo? Generator()
    {
        return Patcher()?.GetMethod("GenerateNativeToManagedTrampoline", BindingFlags.Instance | BindingFlags.NonPublic);
    }

    /// <summary>
    /// <c>Il2CppDetourMethodPatcher.CopyOriginal</c>, or <c>null</c> when the pinned support module is
    /// not the one loaded.
    /// </summary>
    internal static MethodInfo? OriginalCopier()
    {
        return Patcher()?.GetMethod("CopyOriginal", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
    }

    /// <summary>
    /// The reason the by-reference repair is withheld because
    /// <c>Il2CppInterop.HarmonySupport</c> differs from the pinned module — or <c>null</c> to proceed.
    /// What actually got loaded is in the reason.
    /// </summary>
    internal static string? Mismatch()
    {
        Assembly[] support = AppDomain.CurrentDomain.GetAssemblies()
            .Where(assembly => assembly.GetName().Name == "Il2CppInterop.HarmonySupport")
            .ToArray();
        // Exactly one loaded assembly may carry the name; two copies, even if one is the pinned
        // build, withhold the repair, since it could not be told which one hooks bind to.
        if (support.Length == 1 && support[0].ManifestModule.ModuleVersionId == PinnedSupport)
        {
            return null;
        }

        // Lists every loaded module version id so a log shows which build was found instead of the
        // pinned one.
        return "Il2CppInterop.HarmonySupport expected module "
             + PinnedSupport
             + ", loaded: "
             + (support.Length == 0
                ? "none"
                : string.Join(", ", support.Select(assembly => assembly.ManifestModule.ModuleVersionId.ToString())))
             + "; by-reference game hooks that need the bridge repair are refused (native-hook-bridge-backend-unavailable).";
    }

    private static Type? Patcher()
    {
        Assembly[] support = AppDomain.CurrentDomain.GetAssemblies()
            .Where(assembly => assembly.GetName().Name == "Il2CppInterop.HarmonySupport")
            .ToArray();
        // Same single-copy and version check as Mismatch, so neither private member is looked up
        // by name on a build whose internals may differ.
        if (support.Length != 1 || !(support[0].ManifestModule.ModuleVersionId == PinnedSupport))
        {
            return null;
        }

        // Returns null rather than throwing when the type is absent from the pinned build.
        return support[0].GetType("Il2CppInterop.HarmonySupport.Il2CppDetourMethodPatcher", throwOnError: false);
    }

    /// <summary>
    /// The native class pointer that Il2CppInterop has registered for a value type, read from
    /// <c>Il2CppClassPointerStore</c>.
    /// </summary>
    internal static nint ClassPointer(Type valueType)
    {
        return Il2CppInterop.Runtime.Il2CppClassPointerStore.GetNativeClassPointer(valueType);
    }

    /// <summary>
    /// The class pointer arrives as a long and is widened back to a pointer here; BoxMethod exposes
    /// this private method by reflection.
    /// </summary>
    private static nint Box(nint data, long klass)
    {
        return IL2CPP.il2cpp_value_box(new IntPtr(klass), data);
    }

    /// <summary>
    /// Resolved once at type load; the null-forgiving operator means a rename of Box fails the type
    /// initializer instead of yielding null later.
    /// </summary>
    internal static readonly MethodInfo BoxMethod = typeof(HookBridgeBackend).GetMethod(
        "Box", BindingFlags.NonPublic | BindingFlags.Static)!;
    internal static readonly MethodInfo UnboxMethod = typeof(IL2CPP).GetMethod(
        "il2cpp_object_unbox", BindingFlags.Public | BindingFlags.Static)!;
}
