// Stand-in for UnityEngine.LayerMask, written from ForgeCore's callers.
namespace UnityEngine;

public struct LayerMask
{
    /// <summary>The layer names by index, as the game's settings name them: Unity's own, then the game's.</summary>
    public static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null,
        "PlayerAgent", "Enemy", "EnemyDamagable", null, null, null, null, null, null, null, null, null, null, null, null, null,
        null, null, null, null, null, null, null, null };

    public static string LayerToName(int layer) => layer is >= 0 and < 32 ? Names[layer] ?? "" : "";

    public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(Names, layerName);
}
