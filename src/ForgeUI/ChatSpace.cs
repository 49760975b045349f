using ForgeCore;

namespace ForgeUI
{
    /// <summary>
    /// The mod's own space the game's chat log is kept in while a
    /// GameChatMove is up. It draws nothing and keeps no state of its own.
    /// </summary>
    internal sealed class ChatSpace : HudWidget
    {
        /// <summary>Builds nothing.</summary>
        internal override void Build(HudElement hud)
        {
        }

        /// <summary>Does nothing each frame.</summary>
        internal override void Tick(HudElement hud, float now, float dt)
        {
        }
    }
}
