using System;
using UnityEngine;

namespace ForgeUI;

/// <summary>A polygon screen overlay: a flat fade, and filled polygons joined by seams.</summary>
/// <remarks>
/// <para>Every piece is a real polygon in the <see cref="ScreenLayer"/> camera's own space: one mesh per
/// convex panel, and one quad per seam, oriented along it.</para>
/// <para>A panel's corner list is fanned from its FIRST vertex.</para>
/// </remarks>
internal sealed class ScreenPanels
{
    /// <summary>The panels, seams and colours this overlay is built from.</summary>
    readonly ScreenPanelsSpec _spec;

    /// <summary>
    /// 4000 is Unity's Overlay render queue; the fade and every panel share it.
    /// </summary>
    const int OverlayQueue = 4000;
    const int CoreQueue = OverlayQueue + 100;   // The seam cores: drawn over the panels.
    /// <summary>
    /// Lower queues draw first, so the outline at 4099 is painted before the core at 4100, which
    /// lands over its middle.
    /// </summary>
    const int OutlineQueue = CoreQueue - 1;     // The outline is BEHIND the seam it follows.

    /// <summary>The shader property a panel's state is written to.</summary>
    readonly int _stateId;

    /// <summary>The flat fade, a quad over the whole screen.</summary>
    GameObject? _fade;

    /// <summary>The fade's Sprites/Default material.</summary>
    Material? _fadeMaterial;

    /// <summary>The group every seam's outline and core hang on.</summary>
    GameObject? _seams;

    Material? _coreMaterial;

    Material? _outlineMaterial;

    /// <param name="id">Who owns this instance.</param>
    /// <param name="spec">The driver's panel set.</param>
    /// <param name="priority">Decides which instance gets the screen when two want it.</param>
    internal ScreenPanels(string id, ScreenPanelsSpec spec, int priority)
    {
        Id = id;
        _spec = spec;
        Priority = priority;
        _stateId = Shader.PropertyToID(spec.StateProperty);
        // Another instance has taken the screen. The pieces are hidden and this use is uncounted,
        // but everything stays built for when the screen comes back.
        _preempted = () =>
        {
            Park();
            _user.Use(false);
        };
    }

    /// <summary>Who owns this instance.</summary>
    public string Id { get; }

    /// <summary>Decides which instance gets the screen when two want it.</summary>
    public int Priority { get; }

    /// <summary>How many slabs the driver has now; zero means it has declared nothing.</summary>
    public int PanelCount => _spec.Panels.Count;

    /// <summary>
    /// Makes every mesh once, invisibly, and renders once, so a moment does not pay for the shaders or the
    /// first render. Returns whether the pieces are there for this screen size.
    /// </summary>
    public bool Warm()
    {
        if (!Build())
            return false;
        // Each piece is switched on only for the off-screen render below. Warm never claims the
        // screen or counts as a user.
        Active(_fade, true);
        foreach (var go in _panel)
            Active(go, true);
        Active(_seams, true);
        ScreenLayer.RenderOnce();
        Park();
        return true;
    }

    /// <summary>Shows the flat fade at <paramref name="alpha"/> (0..1), or hides it at 0.</summary>
    public void Fade(float alpha)
    {
        if (!Prepare())
            return;
        SetAlpha(_fadeMaterial!, ref _fadeShown, alpha);
        Active(_fade, _fadeShown > 0f);
        Changed();
    }

    /// <summary>
    /// Shows one slab at the given state, or hides it when <paramref name="on"/> is false.
    /// <para>Deriving the vector and the plain alpha from the moment stays with the creator: the vector is
    /// a moment's policy, not the scaffold's.</para>
    /// <para>The plain alpha is ignored when the driver has its own shader.</para>
    /// </summary>
    public void Panel(int index, bool on, Vector4 state, float plainAlpha)
    {
        // An index out of range is ignored.
        if (!Prepare() || index < 0 || index >= _panel.Length)
            return;
        if (on)
        {
            // Without a driver shader the panel is plain black at plainAlpha. With one, only the
            // state vector changes and the colours come from the spec.
            if (_spec.Shader == null)
                _material[index].color = new Color(0f, 0f, 0f, Mathf.Clamp01(plainAlpha));
            else
                _material[index].SetVector(_stateId, state);
        }

        // Turning a slab off leaves its material as it was; the next show writes it again.
        Active(_panel[index], on);
        Changed();
    }

    /// <summary>
    /// Shows the seams at <paramref name="alpha"/> (0..1), their outlines in proportion, or hides them
    /// when it is about 0.
    /// </summary>
    public void Seams(float alpha)
    {
        if (!Prepare())
            return;
        SetAlpha(_coreMaterial!, ref _seamShown, alpha);
        _outlineMaterial!.color = new Color(0f, 0f, 0f, _spec.OutlineAlpha * Mathf.Clamp01(alpha));
        // The outline alpha is rewritten on every call, scaled by alpha. With alpha 0.5 and
        // OutlineAlpha 0.6 it is 0.3.
        Active(_seams, _seamShown > 0.003f);
        Changed();
    }

    /// <summary>Takes the slabs, the seam and the fade off, and lets the screen go while nobody wants it.</summary>
    public void Hide()
    {
        Release();
        // Release comes before the generation check, so the arbiter forgets this instance even
        // when its pieces are already gone.
        if (_generation != ScreenLayer.Generation)
            return; // The screen has been rebuilt; these pieces went with it.
        Park();
        _user.Use(false);
    }

    /// <summary>Draws nothing; the pieces are kept.</summary>
    void Park()
    {
        Active(_fade, false);
        foreach (var go in _panel)
            Active(go, false);
        Active(_seams, false);
        // -1 is at least 1 away from any clamped alpha, so the next Fade or Seams call always
        // writes its value and re-decides visibility.
        _fadeShown = _seamShown = -1f;
    }

    /// <summary>
    /// Asks for the screen while these pieces are shown, and lets it go again when they are not.
    /// </summary>
    void Changed()
    {
        bool any = _fade!.activeSelf || _seams!.activeSelf;
        foreach (var go in _panel)
            any |= go.activeSelf;
        if (!any)
            Release();
        else if (!Claim())
        {
            Park();
            any = false;
        }

        _user.Use(any);
    }

    /// <summary>Asks the shared <see cref="ScreenArbiter"/> for the screen; false while it has to wait.</summary>
    bool Claim()
    {
        // Only Waiting is a refusal; any other grant is taken as holding the screen.
        return ScreenLayer.Arbiter.Request(this, Id, Priority, ForgeCore.Frame.UnscaledTime, _preempted) != ScreenGrant.Waiting;
    }

    void Release()
    {
        ScreenLayer.Arbiter.Release(this);
    }

    /// <summary>Makes sure the pieces are there for the current screen.</summary>
    bool Prepare()
    {
        return Build();
    }

    /// <summary>Builds the pieces when the screen is new; returns whether they are there.</summary>
    bool Build()
    {
        if (_failed || !ScreenLayer.Ensure())
            return false;
        // ScreenLayer bumps Generation only when it rebuilds, so equal generations mean these
        // pieces are still live.
        if (_generation == ScreenLayer.Generation)
            return true;
        try
        {
            BuildPieces();
        }
        catch (Exception e)
        {
            // Sticky: later calls return false at once and never retry.
            _failed = true;
            Plugin.Error("ui-screen-overlay-could-not-be-built",
                "Screen overlay '" + Id + "' could not be built and is off: " + e);
            return false;
        }

        return true;
    }

    /// <summary>Makes the fade, one mesh per panel, and an outline and a core per seam, all parked.</summary>
    void BuildPieces()
    {
        // Only meshes and materials are destroyed here. The game objects hang under the screen
        // root, which goes when the screen is rebuilt.
        Destroy();
        // The new screen starts its user count at zero, so this instance's old use is dropped
        // without being subtracted.
        _user.Reset();
        var sprites = ForgeVisual.Shaders.Find("Sprites/Default") ?? throw new InvalidOperationException("the game has no Sprites/Default shader");
        var black = new Color(0f, 0f, 0f, 1f);
        _fadeMaterial = ScreenLayer.Material(sprites, black, OverlayQueue);
        _fade = ScreenLayer.Piece("Fade", ScreenLayer.Quad!, _fadeMaterial);
        // The quad is one screen height tall, and Aspect stretches it to the width. The 5% margin
        // keeps the edges covered: at 1920 by 1080 it is 1.867 by 1.05 units.
        _fade.transform.localScale = new Vector3(ScreenLayer.Aspect * 1.05f, 1.05f, 1f);

        int count = _spec.Panels.Count;
        _panel = new GameObject[count];
        _mesh = new Mesh[count];
        _material = new Material[count];
        for (int i = 0; i < count; i++)
        {
            _material[i] = ScreenLayer.Material(_spec.Shader ?? sprites, black, OverlayQueue);
            if (_spec.Shader != null)
            {
                foreach (var (property, colour) in _spec.Colours)
                    _material[i].SetColor(property, colour);
            }

            _mesh[i] = Polygon(_spec.Panels[i], Id + ".Panel" + i);
            _panel[i] = ScreenLayer.Piece("Panel" + i, _mesh[i], _material[i]);
        }

        _coreMaterial = ScreenLayer.Material(sprites, _spec.SeamColour, CoreQueue);
        _outlineMaterial = ScreenLayer.Material(sprites, new Color(0f, 0f, 0f, _spec.OutlineAlpha), OutlineQueue);
        _seams = ScreenLayer.Group("Seams");
        for (int i = 0; i < _spec.Seams.Count; i++)
        {
            var seam = _spec.Seams[i];
            // Throwing lands in Build's catch, which turns this whole overlay off for good.
            if (seam == null || seam.Length != 4)
                throw new ArgumentException("seam " + i + " needs four numbers");
            Strip(ScreenLayer.Piece("SeamOutline" + i, ScreenLayer.Quad!, _outlineMaterial, _seams), seam, _spec.OutlinePixels);
            Strip(ScreenLayer.Piece("SeamCore" + i, ScreenLayer.Quad!, _coreMaterial, _seams), seam, _spec.SeamPixels);
        }

        // Set only once every piece is built.
        _generation = ScreenLayer.Generation;
        Park();
    }

    /// <summary>A convex polygon from screen fractions (u, v pairs), fanned from its first corner.</summary>
    static Mesh Polygon(float[] corners, string name)
    {
        // Needs at least three u, v pairs. The fan covers the shape correctly only for a convex
        // polygon, which is not checked.
        if (corners == null || corners.Length < 6 || corners.Length % 2 != 0)
            throw new ArgumentException("panel " + name + " needs at least three corners");
        int n = corners.Length / 2;
        var mesh = new Mesh { name = name, hideFlags = HideFlags.HideAndDontSave };
        var vertices = new Vector3[n];
        for (int i = 0; i < n; i++)
            vertices[i] = ScreenLayer.At(corners[i * 2], corners[i * 2 + 1]);
        // n corners give n - 2 triangles. Five corners give (0,1,2), (0,2,3) and (0,3,4).
        var triangles = new int[(n - 2) * 3];
        for (int i = 0; i < n - 2; i++)
        {
            triangles[i * 3] = 0;
            triangles[i * 3 + 1] = i + 1;
            triangles[i * 3 + 2] = i + 2;
        }

        mesh.vertices = vertices;
        mesh.triangles = triangles;
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>Lays a piece along a seam given as u0, v0, u1, v1, <paramref name="px"/> pixels wide.</summary>
    static void Strip(GameObject piece, float[] seam, float px)
    {
        var a = ScreenLayer.At(seam[0], seam[1]);
        var b = ScreenLayer.At(seam[2], seam[3]);
        var along = b - a;
        var t = piece.transform;
        // One unit in front of the camera, inside its 0.1 to 5 clip range.
        t.localPosition = (a + b) * 0.5f + new Vector3(0f, 0f, 1f);
        t.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(along.y, along.x) * Mathf.Rad2Deg);
        // Widths are in screen heights, so 4 px on a 1080-line screen is 0.0037. The length gains
        // one width so each end overhangs by half a width and joined seams meet.
        t.localScale = new Vector3(along.magnitude + px / ScreenLayer.Height, px / ScreenLayer.Height, 1f);
    }

    /// <summary>Sets a material's alpha only when it has moved enough to show, or has just reached 0.</summary>
    static void SetAlpha(Material material, ref float shown, float alpha)
    {
        alpha = Mathf.Clamp01(alpha);
        // Change under 0.004 is skipped, except a drop to exactly 0 from above 0, which is always
        // written. Shown 0.5 and asked 0.503 is skipped; shown 0.002 and asked 0 is written, so a
        // fade can always reach fully off.
        if (Math.Abs(alpha - shown) < 0.004f && (alpha > 0f || shown <= 0f))
            return;
        shown = alpha;
        var colour = material.color;
        material.color = new Color(colour.r, colour.g, colour.b, alpha);
    }

    static void Active(GameObject? go, bool on)
    {
        if (go != null && go.activeSelf != on)
            go.SetActive(on);
    }

    /// <summary>Destroys the meshes and materials this instance has built, so that they can be built again.</summary>
    void Destroy()
    {
        foreach (var mesh in _mesh)
            if (mesh != null && !mesh.WasCollected)
                UnityEngine.Object.Destroy(mesh);
        foreach (var material in _material)
            if (material != null && !material.WasCollected)
                UnityEngine.Object.Destroy(material);
        foreach (var m in new[] { _fadeMaterial, _coreMaterial, _outlineMaterial })
            if (m != null && !m.WasCollected)
                UnityEngine.Object.Destroy(m);
        _fade = _seams = null;
        _fadeMaterial = _coreMaterial = _outlineMaterial = null;
    }

    /// <summary>Set when building failed; the pieces are not tried again.</summary>
    bool _failed;

    /// <summary>Parks these pieces when another instance takes the screen.</summary>
    readonly Action _preempted;

    /// <summary>This instance's use of the screen.</summary>
    readonly ScreenLayer.User _user = new();

    /// <summary>The panels, one per slab.</summary>
    GameObject[] _panel = Array.Empty<GameObject>();

    /// <summary>The panels' meshes.</summary>
    Mesh[] _mesh = Array.Empty<Mesh>();

    /// <summary>The panels' materials.</summary>
    Material[] _material = Array.Empty<Material>();

    /// <summary>What each piece was last set to; -1 forces the first write.</summary>
    float _fadeShown = -1f;

    float _seamShown = -1f;

    /// <summary>The screen generation these pieces were made for; -1 until they have been.</summary>
    int _generation = -1;
}
