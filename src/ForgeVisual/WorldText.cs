using System;
using ForgeUI;
using TMPro;

namespace ForgeVisual;

/// <summary>How a world-text label is set: glyph size, colour, alignment, pivot, line spacing, and whether it tests against scene depth. Depth-aware labels cost one material instance apiece.</summary>
public sealed record WorldTextStyle
{
    public float FontSize { get; init; } = 3f;
    public UnityEngine.Color Color { get; init; } = UnityEngine.Color.white;
    public TextAlignmentOptions Alignment { get; init; } = TextAlignmentOptions.Bottom;
    public UnityEngine.Vector2 Pivot { get; init; } = new UnityEngine.Vector2(0.5f, 0f);
    public float LineSpacing { get; init; }
    public bool SceneDepth { get; init; }

    public static readonly WorldTextStyle Default = new();
}

/// <summary>
/// A TextMeshPro label parented under a transform. Its rect pivot sits at the parent-local position it is given.
///
/// The label can be kept turned toward a camera; the turn is set up once per camera and released when the camera goes away or the label is destroyed. Position writes are skipped while the position is unchanged. With SceneDepth the label gets its own material instance that tests against scene depth.
/// </summary>
public sealed class WorldText
{
    private readonly UnityEngine.GameObject _object;
    private readonly UnityEngine.Transform _transform;
    private readonly TextMeshPro _text;
    private UnityEngine.Material _material;
    private UnityEngine.Transform _camera;
    private IDisposable _facing;
    private UnityEngine.Vector3 _position;
    private bool _positionKnown;

    private WorldText(UnityEngine.GameObject target, TextMeshPro text)
    {
        _object = target;
        _text = text;
        _transform = target.transform;
    }

    public static WorldText Create(UnityEngine.Transform parent, string name)
    {
        return Create(parent, name, WorldTextStyle.Default);
    }

    public static WorldText Create(UnityEngine.Transform parent, string name, WorldTextStyle style)
    {
        UnityEngine.GameObject target = new(name);
        if (parent != null)
        {
            target.transform.SetParent(parent, false);
        }
        TextMeshPro text = target.AddComponent<TextMeshPro>();
        WorldText item = new(target, text);
        try
        {
            // This has to run before the depth material is taken, so that the instance copies the
            // kit material and not the default one.
            UseKitFont(text);
            text.richText = false;
            text.enableAutoSizing = false;
            text.enableWordWrapping = true;
            text.alignment = style.Alignment;
            text.fontSize = style.FontSize;
            text.color = style.Color;
            text.lineSpacing = style.LineSpacing;
            text.rectTransform.pivot = style.Pivot;
            if (style.SceneDepth)
            {
                // Reading fontMaterial makes TMPro create a material instance for this label
                // alone. Destroy releases it, and SetContent uses it as the sign that depth setup
                // is wanted.
                item._material = text.fontMaterial;
                OverBackdrop(item._material);
            }
        }
        catch
        {
            // A failed setup removes the half-built object and any material instance, then
            // rethrows.
            item.Destroy();
            throw;
        }
        // Labels start hidden, matching _shown being false. SetShown(true) is needed before
        // anything is drawn.
        target.SetActive(false);
        return item;
    }

    /// <summary>
    /// Swaps TMPro's default font for the kit's Tech face at size 10, together with its material. When the kit has no matching set the default stays.
    /// </summary>
    private static void UseKitFont(TextMeshPro text)
    {
        UIKitFonts.Set kit = UIKitFonts.For(text.font, text.fontSharedMaterial, 10, UIKitFont.Tech);
        if (kit == null)
        {
            return;
        }
        text.font = kit.Regular;
        text.fontSharedMaterial = kit.Regular.material;
    }

    public UnityEngine.GameObject Root
    {
        get
        {
            return _object;
        }
    }
    public TextMeshPro Text
    {
        get
        {
            return _text;
        }
    }

    public bool Alive
    {
        get
        {
            return _object != null
                && !_object.WasCollected
                && _text != null
                && !_text.WasCollected
                && _transform != null
                && !_transform.WasCollected;
        }
    }

    private bool _shown;

    public bool Shown
    {
        get
        {
            // If other code deactivates the object, this reports false even though _shown stays
            // true.
            return _shown && Alive && _object.activeSelf;
        }
    }

    /// <summary>Switch rendering on or off. Idempotent and safe on a dead item.</summary>
    public void SetShown(bool shown)
    {
        // This compares against the last requested state, not activeSelf.
        if (_shown == shown || !Alive)
        {
            return;
        }
        _object.SetActive(shown);
        _shown = shown;
    }

    /// <summary>Set content, wrapping to <paramref name="lineWidth"/>. Height fits the measured text unless one is given. Returns the measured size.</summary>
    public UnityEngine.Vector2 SetContent(string content, float lineWidth, float? height = null)
    {
        _text.SetText(content, true);
        // Infinite height gives the full wrapped height. The width that comes back can be less
        // than lineWidth.
        UnityEngine.Vector2 size = _text.GetPreferredValues(content, lineWidth, float.PositiveInfinity);
        _text.rectTransform.sizeDelta = new UnityEngine.Vector2(lineWidth, height ?? size.y);
        if (_material != null)
        {
            // Fallback sub-meshes only exist once the new text has been laid out, so every content
            // change checks them again.
            SubMeshesOverBackdrop();
        }
        return size;
    }

    private static readonly int ZTestMode = UnityEngine.Shader.PropertyToID("_ZTestMode");
    private static readonly int GuiZTestMode = UnityEngine.Shader.PropertyToID("unity_GUIZTestMode");

    /// <summary>
    /// Sets both depth-test properties TMPro shaders read to LessEqual and queues the material just after transparent geometry.
    /// </summary>
    private static void OverBackdrop(UnityEngine.Material material)
    {
        // 4 is CompareFunction.LessEqual in Unity's rendering enum.
        material.SetFloat(ZTestMode, 4f);
        material.SetFloat(GuiZTestMode, 4f);
        // Queue 3002 also marks a material as already set up when SubMeshesOverBackdrop scans.
        material.renderQueue = WorldBackdrop.TextQueue;
    }

    /// <summary>TMPro adds a sub-mesh per fallback font material; those not yet set up get the same depth settings.</summary>
    private void SubMeshesOverBackdrop()
    {
        // The first argument forces the rebuild even while the label is hidden, so the sub-meshes
        // exist before it is shown.
        _text.ForceMeshUpdate(true, false);
        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<TMP_SubMesh> subs = _text.m_subTextObjects;
        if (subs == null)
        {
            return;
        }
        // Slot 0 is skipped. The label's own material is set up in Create.
        for (int i = 1; i < subs.Length; i++)
        {
            TMP_SubMesh sub = subs[i];
            if (sub == null)
            {
                // The scan stops at the first empty slot, and later slots are not visited.
                break;
            }
            UnityEngine.Material material = sub.sharedMaterial;
            if (material != null && material.renderQueue != WorldBackdrop.TextQueue)
            {
                OverBackdrop(material);
            }
        }
    }

    public void SetLocalPosition(UnityEngine.Vector3 position)
    {
        // Floats are compared exactly, so any change writes. The first call always writes.
        if (_positionKnown && _position.x == position.x && _position.y == position.y && _position.z == position.z)
        {
            return;
        }
        _transform.localPosition = position;
        _position = position;
        _positionKnown = true;
    }

    /// <summary>Keep the label turned toward <paramref name="camera"/>. The turn is set up again only when the camera changes; a missing camera releases it.</summary>
    public void FaceCamera(UnityEngine.Transform camera)
    {
        if (camera == null || camera.WasCollected)
        {
            _facing?.Dispose();
            _facing = null;
            _camera = null;
            return;
        }
        // Wrappers for the same native camera can be different managed objects, so the native
        // pointers are compared.
        if (_facing != null && _camera != null && _camera.Pointer == camera.Pointer)
        {
            return;
        }
        _facing?.Dispose();
        _facing = CameraFacing.Follow(_transform, Facing.CameraTurn, camera);
        _camera = camera;
    }

    public void Destroy()
    {
        if (_object != null && !_object.WasCollected)
        {
            UnityEngine.Object.Destroy(_object);
        }
        if (_material != null && !_material.WasCollected)
        {
            UnityEngine.Object.Destroy(_material);
        }
        // Clearing _material stops later SetContent calls from touching sub-meshes. Destroy can be
        // called more than once.
        _material = null;
        _shown = false;
        _facing?.Dispose();
        _facing = null;
        _camera = null;
    }
}
