namespace ForgeUI;

/// <summary>
/// A boot-text block drawn on the HUD: it plays in, holds, or powers down. Its beats, look
/// and text live in BootMessage; Play and PowerDown drive it.
/// </summary>
public sealed class HudBootMessage : HudWidget
{
    private readonly BootMessage _scene;
    private HudCanvas _canvas;
    private bool _warmed;
    /// <summary>
    /// -1 means the timeline is not playing; Play and PowerDown each switch the other off.
    /// </summary>
    private float _boot = -1f;
    private float _down = -1f;
    private readonly System.Func<string, float, float> _measure;

    internal HudBootMessage(BootMessageBeats beats, BootMessageLook look)
    {
        _scene = new BootMessage(beats, look);
        // Render-measured widths once the canvas exists; the estimate until then.
        _measure = Measure;
        // One delegate is stored, so the scene keeps measuring through the canvas once Build
        // creates it.
        _scene.Measure = _measure;
    }

    /// The current beat durations (seconds) — for sequencing your own stages beside the block.
    public BootMessageBeats Beats => _scene.Beats;

    /// Hand over the text for the next play.
    public void Prepare(BootMessageWords words) => _scene.Prepare(words);

    /// Play the boot beats.
    public void Play(float seconds)
    {
        _boot = seconds;
        _down = -1f;
    }

    /// Play the power-down beats.
    public void PowerDown(float seconds)
    {
        _boot = -1f;
        // A negative start time is clamped to zero.
        _down = System.Math.Max(0f, seconds);
    }

    /// Show nothing — the block returns to its resting hidden state.
    public void Stop()
    {
        // Visible is only written when it is set, so stopping an already hidden block does no
        // work.
        _boot = _down = -1f;
        if (Element.Visible)
        {
            Element.Visible = false;
        }
    }

    /// Pay the first-build costs ahead of play: both timelines are built and drawn once, then
    /// the canvas prepares its text and reserves its shapes. False until the canvas exists.
    public bool Warm()
    {
        if (_warmed)
        {
            return true;
        }
        if (_canvas == null || Element.Root == null)
        {
            // False while no canvas is built; a later call can warm it.
            return false;
        }
        // Steps of 0.05 s through both timelines. A 2 s boot draws 40 frames here before any real
        // play.
        for (float t = 0f; t < _scene.Beats.Duration; t += 0.05f)
        {
            _scene.Build(t, -1f);
            Draw(_canvas);
        }
        for (float t = 0f; t < _scene.Beats.DownEnd; t += 0.05f)
        {
            _scene.Build(-1f, t);
            Draw(_canvas);
        }
        _canvas.PrepareText();
        _canvas.Reserve();
        _warmed = true;
        return true;
    }

    private float Measure(string text, float px)
    {
        var width = _canvas != null ? _canvas.TextWidth(text, px, bold: false) : 0f;
        // A zero width, whether from no canvas or an unmeasured string, falls back to the
        // estimate.
        return width > 0f ? width : BootMessage.TextWidth(text, px);
    }

    internal override void Build(HudElement hud)
    {
        _canvas = new HudCanvas(hud, -100, -50, -5, -20, 0, false);
        // A rebuilt canvas has not prepared text or shapes, so Warm must run again.
        _warmed = false;
    }

    internal override void Prepare(HudElement hud, float now)
    {
        _scene.Build(_boot, _down);
        var drawn = _scene.Count > 0;
        // Visible is written only on change.
        if (hud.Visible != drawn)
        {
            hud.Visible = drawn;
        }
        if (!drawn)
        {
            return;
        }
        var slot = hud.Slot;
        // A 0.5 px tolerance keeps float noise in the scene's size from resizing the slot every
        // frame.
        if (System.Math.Abs(slot.Width - _scene.Width) > 0.5f || System.Math.Abs(slot.Height - _scene.Height) > 0.5f)
        {
            hud.Resize(_scene.Width, _scene.Height);
        }
    }

    internal override void Tick(HudElement hud, float now, float dt)
    {
        if (_canvas != null && _scene.Count > 0)
        {
            Draw(_canvas);
        }
    }

    private void Draw(HudCanvas canvas)
    {
        // When Begin fails nothing is drawn and End is not called.
        if (!canvas.Begin())
        {
            return;
        }
        for (var i = 0; i < _scene.Count; i++)
        {
            ref var item = ref _scene.Items[i];
            var colour = new UnityEngine.Color(item.Colour.R, item.Colour.G, item.Colour.B, item.Colour.A);
            switch (item.Kind)
            {
                case BootMessageItemKind.Rect:
                    canvas.Rect(item.X, item.Y, item.W, item.H, colour);
                    break;
                case BootMessageItemKind.Cell:
                    canvas.Cell(item.X, item.Y, item.W, item.H, colour);
                    break;
                case BootMessageItemKind.Line:
                    canvas.Line(item.X, item.Y, item.W, item.H, item.T, colour);
                    break;
                case BootMessageItemKind.Plate:
                    canvas.Plate(item.X, item.Y, item.W, item.H, item.T, colour);
                    break;
                // Any kind not listed above is drawn as text.
                default:
                    canvas.Text(item.Text, item.X, item.Y, item.Px, colour, (HudAlign)item.Align, item.Bold);
                    break;
            }
        }
        canvas.End();
    }
}
