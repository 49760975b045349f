using UnityEngine;

namespace ForgeVisual;

public sealed partial class OwnBodyCut
{
    // Puts one mesh in place of the other on the renderer, only while the renderer still draws the
    // one being replaced, so a mesh something else put there since is left alone. The body drawn
    // cut draws no outline; drawn whole it keeps its own.
    private void Swap(Mesh from, Mesh to)
    {
        if (_renderer == null || _renderer.WasCollected || to == null || to.WasCollected) return;
        var current = _renderer.sharedMesh;
        if (current == null || from == null || current.Pointer != from.Pointer) return;
        _renderer.sharedMesh = to;
        Outline(_renderer, to.Pointer == _whole.Pointer);
    }
}
