// Stand-in for what HarmonyX adds to HarmonyLib and Lib.Harmony 2.4.3 lacks, written from ForgeCore's callers:
// PatchAll(Type) hands the class to Lib.Harmony's class processor; the IL-manipulator lists are empty, since
// Lib.Harmony has no IL manipulators. HarmonyX has them on Harmony itself, so callers need no using: the
// extensions stand in the global namespace.
using System.Collections.ObjectModel;
using HarmonyLib;

public static class HarmonyXExtensions
{
    private static readonly ReadOnlyCollection<Patch> NoPatches = new(Array.Empty<Patch>());

    /// <summary>Puts on the patches of one patch class.</summary>
    public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();

    extension(Patches patches)
    {
        public ReadOnlyCollection<Patch> ILManipulators => NoPatches;
    }

    extension(PatchInfo info)
    {
        public Patch[] ilmanipulators => Array.Empty<Patch>();
    }
}
