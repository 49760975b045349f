using System;

namespace ForgeVisual;

public sealed partial class PersonHide
{
    /// <summary>
    /// Holds off whatever has turned up under the person since the last pass (items taken up,
    /// parts the game spawned, looks hung on the body when looks are not spared), and asks again
    /// <see cref="RefreshSeconds"/> later. The first renderers held are reported to a watched
    /// recording as hidden, on the person; Release reports them shown.
    /// </summary>
    internal void Refresh(float now)
    {
        _next = now + RefreshSeconds;
        if (!Active) return;
        var before = _held.Count;
        if (_third != null && !_third.WasCollected) Take(_third, true);
        if (_first != null && !_first.WasCollected) Take(_first, true);
        if (_lookBody != IntPtr.Zero)
        {
            PlayerLooks.HungOn(_lookBody, _looks);
            foreach (var look in _looks) Take(look, false);
        }
        if (before == 0 && _held.Count > 0 && !_options.Look && ForgeCore.Recording.Watched) ForgeCore.Recording.Model(
            new ForgeCore.ShownModel(ForgeCore.ShownModelKind.Hidden, 0, null, _reported, _held));
    }
}
