using Enemies;
using UnityEngine;

namespace ForgeUI;

/// <summary>The half of <see cref="EnemyHealthBars"/> that hears of hits and of enemies leaving.</summary>
internal static partial class EnemyHealthBars
{
    /// <summary>An enemy died, despawned or was destroyed: its bar goes and its slot lets it go.</summary>
    static void Gone(EnemyAgent enemy)
    {
        if (enemy == null) return;
        var damage = enemy.Damage;
        if (damage == null) return;
        for (var slot = 0; slot < 12; slot++)
        {
            if (Damage[slot] is not { } followed || followed.Pointer != damage.Pointer) continue;
            Book.Remove(Book.Bars[slot].Key);
            Detach(slot);
        }
    }

    /// <summary>
    /// A hit of the local player's own, ahead of the host's word: the enemy's bar shows the drop
    /// from <paramref name="before"/> to <paramref name="after"/> health at once. A later call with
    /// a higher after (a kill that did not stand) puts the bar back.
    /// </summary>
    internal static void LocalHit(Dam_EnemyDamageBase enemy, float before, float after, float max)
    {
        // Nothing is followed while no style is live.
        if (Live is null || enemy == null || !(max > 0f)) return;
        var key = ForgeCore.Combat.EnemyKey(enemy);
        var slot = Book.Hit(key, before / max, after / max, ForgeCore.Frame.GameTime, out var taken);
        // A slot newly taken, or taken from another enemy, follows this one from now on.
        if (taken || Damage[slot] == null || Damage[slot].Pointer != enemy.Pointer)
        {
            Attach(slot, enemy);
            if (Body[slot] != null) Anchors[slot] = ComputeAnchor(slot);
        }
    }
}
