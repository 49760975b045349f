using System;
using System.Collections.Generic;

namespace ForgeUI;

/// <summary>
/// The catalog of the game's own pictures that mods may name as <c>Game:name</c>: the pack,
/// pickup, status and objective symbols the HUD itself draws with.
/// </summary>
internal static class GameIcons
{
    private static readonly HashSet<string> Names = new(StringComparer.Ordinal)
    {
        "heartbeat",
        "icon_ammopack",
        "icon_medipack",
        "icon_toolpack",
        "icon_disinfectionpack",
        "icon_objective_maze",
        "symbol_ammo_bullet",
        "symbol_carry_item",
    };

    internal static bool Has(string name) => name != null && Names.Contains(name);
}
