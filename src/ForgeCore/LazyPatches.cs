namespace ForgeCore;

/// <summary>A patch a mod asks for, run as one: lazily, and once however many times it is asked.</summary>
public sealed class LazyPatches
{
    private readonly string _modId;
    private readonly Action<HarmonyLib.Harmony> _install;
    private bool _tried;

    internal LazyPatches(string modId, Action<HarmonyLib.Harmony> install) { _modId = modId; _install = install; }

    /// <summary>Puts the patches in, once, under the mod's id. A failure is logged rather than thrown to whatever asked, and is not retried.</summary>
    public void Ensure()
    {
        if (_tried) return;
        // Set before the install runs, so a throw, or a call from inside the install, does not run
        // it again.
        _tried = true;
        // The ".lazy" suffix keeps these patches under a Harmony id apart from the mod's own id.
        try { _install(new HarmonyLib.Harmony(_modId + ".lazy")); }
        catch (Exception e) { Log.For(_modId).ErrorOnce("core-hooks-could-not-be-put-feature", $"Hooks of {_modId} could not be put on; the feature they serve stays unpatched: {e}"); }
    }
}
