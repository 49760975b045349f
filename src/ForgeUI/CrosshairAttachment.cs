using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.UI;

namespace ForgeUI;

/// <summary>
/// A reticle of a mod's own, drawn with copies of the game's crosshair image:
/// a ring, ticks round it, a dot at its centre, and a mark at a spot in the
/// world.
/// </summary>
public sealed class CrosshairAttachment
{
    /// <summary>
    /// Read by the registry each frame. Mark only records the spot, and the drawing projects it
    /// again every frame, so the mark follows the camera.
    /// </summary>
    internal bool HasMark;
    internal Vector3 MarkAt;
    internal bool MarkOk;
    /// <summary>
    /// The eased value of Tighten, moved towards it a little each frame.
    /// </summary>
    internal float Shown;

    internal CrosshairAttachment(string id) => Id = id;

    public string Id { get; }

    /// <summary>
    /// Drawn or not.
    /// </summary>
    public bool Visible { get; set; }

    /// <summary>
    /// Whether a dot is drawn at the centre.
    /// </summary>
    public bool Dot { get; set; }

    /// <summary>
    /// Canvas units, multiplied by the HUD unit when drawn.
    /// </summary>
    public float Radius { get; set; } = 34f;

    /// <summary>
    /// How many ticks are drawn round the ring, starting from the top,
    /// clockwise, evenly spaced; at most 16.
    /// </summary>
    public int Ticks { get; set; } = 4;

    /// <summary>
    /// How long each tick is, pointing out from the ring.
    /// </summary>
    public float TickLength { get; set; } = 8f;

    /// <summary>
    /// Whether the ring is drawn too.
    /// </summary>
    public bool Ring { get; set; } = true;

    /// <summary>
    /// <see cref="Radius"/> times <c>(1 - 0.5 * Tighten)</c>, eased in over
    /// time: <c>1</c> draws the reticle at half its size.
    /// </summary>
    public float Tighten { get; set; }

    /// <summary>
    /// Hide it while your weapon is aimed down a scope.
    /// </summary>
    public bool HideWhileAiming { get; set; }

    /// <summary>
    /// Colours the ring, the dot and the ticks. The mark uses the accent or dimmed colour.
    /// </summary>
    public UnityEngine.Color Colour { get; set; } = UIKitColors.Text;

    /// <summary>
    /// Draws a small mark at a spot in the world, projected onto the screen.
    /// </summary>
    /// <param name="ok">
    /// Drawn in the accent colour when true, dimmed otherwise.
    /// </param>
    public void Mark(Vector3 world, bool ok)
    {
        HasMark = true;
        MarkAt = world;
        MarkOk = ok;
    }

    /// <summary>
    /// Takes the mark off.
    /// </summary>
    public void ClearMark() => HasMark = false;

    /// <summary>
    /// Takes it off.
    /// </summary>
    public void Remove() => CrosshairAttachments.Remove(this);
}
