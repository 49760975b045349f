using UnityEngine;

namespace ForgeVisual;

/// <summary>Called the frame a sprite ends, with its last position and the scale its spawn handed on.</summary>
public delegate void SpriteEnd(Vector3 at, float scale);
