// Stand-in for HarmonyX's HarmonyLib.Public.Patching (PatchManager, HarmonyManipulator), written from ForgeCore's
// callers. HarmonyX asks ResolvePatcher for the back end that patches a method (IL2CPP's for game methods);
// Lib.Harmony patches here without asking, so nothing raises it. GetPatchInfo gives a copy of the patches Lib.Harmony
// holds for a method.
using System.Reflection;

namespace HarmonyLib.Public.Patching;

public static class PatchManager
{
    public static event EventHandler<PatcherResolverEventArgs> ResolvePatcher;

    /// <summary>The method's patches, or null when it has none.</summary>
    public static PatchInfo GetPatchInfo(MethodBase original)
    {
        var patches = Harmony.GetPatchInfo(original);
        if (patches == null)
            return null;
        return new PatchInfo
        {
            prefixes = patches.Prefixes.ToArray(),
            postfixes = patches.Postfixes.ToArray(),
            transpilers = patches.Transpilers.ToArray(),
            finalizers = patches.Finalizers.ToArray(),
        };
    }

    public class PatcherResolverEventArgs : EventArgs
    {
        public MethodBase Original { get; }
    }
}

public static class HarmonyManipulator
{
    /// <summary>HarmonyX writes the patches into the method's IL here; the stand-in rewrites nothing (the ILHook
    /// records the method and the manipulation).</summary>
    public static void Manipulate(MethodBase original, PatchInfo patchInfo, MonoMod.Cil.ILContext ctx)
    {
    }
}
