using UnityEngine;
using UnityEngine.UI;

namespace ForgeUI
{
    /// <summary>
    /// Whether the player's view is away from the level. The HUD refreshes when that changes, and the pointer
    /// follows each frame.
    /// </summary>
    internal static class HudFocus
    {
        /// <summary>Whether the player's view is away from the level.</summary>
        internal static bool Away { get; private set; }

        /// <summary>Tracks when the view turns away and clears the HUD when it does, then follows the pointer.</summary>
        internal static void Update()
        {
            Track();
            HudPointer.Update();
        }

        /// <summary>Tracks <see cref="Away"/> and clears the HUD on its transition.</summary>
        private static void Track()
        {
            // Outside a level the view never counts as away, so leaving a level clears Away and
            // refreshes once.
            bool away = ForgeCore.GameEventSources.InLevel && IsAway(ForgeCore.Frame.Focus);
            if (away == Away)
            {
                return;
            }

            Away = away;
            // Refreshes only on a transition, not on every frame spent away.
            ScreenLayer.Refresh();
        }

        /// <summary>Whether a focus state is away from an open level.</summary>
        private static bool IsAway(eFocusState focus) => (int)focus is 2 or 3 or 8 or 13 or 14 or 17;
    }
}
