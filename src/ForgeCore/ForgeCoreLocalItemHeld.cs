using System;
using Gear;
using HarmonyLib;
using Player;

namespace ForgeCore;

/// <summary>Hide locally owned inventory items from the game's local checks. This changes who owns
/// the item, never where it is; it is the bank tongues use to keep spawned starter gear safe while
/// the engine runs its own level-start equipment spawn against the backpack.</summary>
public sealed class LocalItemGate
{
    private readonly string _module;
    private readonly Type _patches;
    private Func<InventorySlot, bool>[] _hides = Array.Empty<Func<InventorySlot, bool>>();

    internal LocalItemGate(string module, Type patches)
    {
        _module = module;
        _patches = patches;
    }

    public void Hide(Func<InventorySlot, bool> hide)
    {
        Patches.Ensure(_module, _patches);
        // A new array is built on each add, so a Hidden loop in progress keeps iterating the old
        // one unchanged.
        _hides = [.. _hides, hide];
    }

    internal bool Hidden(InventorySlot slot)
    {
        foreach (var hide in _hides)
        {
            try
            {
                // The first handler that hides the slot wins; later handlers are not asked.
                if (hide(slot)) return true;
            }
            catch (Exception e)
            {
                // A throwing handler is logged once and counted as not hiding, so the remaining
                // handlers still run.
                Plugin.Logger.ErrorOnce("core-local-item-held-hook-handler-failed", $"A {_module} handler failed: {e}");
            }
        }
        return false;
    }
}

[HarmonyPatch(typeof(PlayerBackpackManager), nameof(PlayerBackpackManager.HasItem_Local))]
static class LocalItemHeldHook
{
    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    static void After(InventorySlot slot, ref bool __result)
    {
        // Handlers are consulted only when the game says the item is present; hiding can turn true
        // into false, never the reverse.
        if (__result && GameHooks.LocalItemHeld.Hidden(slot)) __result = false;
    }
}
