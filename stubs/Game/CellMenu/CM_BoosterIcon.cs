// Stand-in for the game's CellMenu.CM_BoosterIcon, written from ForgeCore's callers.
using UnityEngine;

namespace CellMenu;

public class CM_BoosterIcon : MonoBehaviour
{
    public CM_BoosterIcon(nint pointer) : base(pointer) { }
    public CM_BoosterIcon() : base(0) { }

    public SpriteRendererHolder m_iconForegroundRenderer;
}

/// <summary>The game's holder of a sprite renderer, as the booster icon keeps its picture.</summary>
public class SpriteRendererHolder : MonoBehaviour
{
    public SpriteRendererHolder(nint pointer) : base(pointer) { }
    public SpriteRendererHolder() : base(0) { }

    public SpriteRenderer Sprite;
}
