using System;

namespace ForgeUI;

/// <summary>Icon names: a pack and an item joined as <c>Pack:item</c>, and which packs a mod may claim.</summary>
internal static class IconNames
{
    /// <summary>The pack the game's own pictures are found under; no mod may claim it.</summary>
    internal const string GamePack = "Game";

    internal static string Join(string pack, string item) => pack + ":" + item;

    /// <summary>What is wrong with a pack's name for a mod to claim, or null.</summary>
    internal static string CheckPack(string pack) =>
        ForgeCore.PackNames.CheckPack(pack)
        ?? (string.Equals(pack, GamePack, StringComparison.OrdinalIgnoreCase) ? $"the pack name '{pack}' is the game's own" : null);
}
