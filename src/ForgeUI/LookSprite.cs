using UnityEngine;

namespace ForgeUI;

/// <summary>
/// A sprite a look-styled widget draws by the game's sprite name: the look's own when it brings one,
/// else the game's, looked up once and kept.
/// </summary>
internal sealed class LookSprite
{
    private readonly string _name;
    private Sprite _game;

    internal LookSprite(string name) => _name = name;

    internal Sprite Get(HudLook look)
    {
        if (look?.Sprites != null && look.Sprites.TryGetValue(_name, out var own) && own != null) return own;
        if (_game == null || _game.WasCollected) _game = UIKit.GameSprite(_name);
        return _game;
    }
}
