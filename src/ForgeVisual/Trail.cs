using ForgeCore;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ForgeVisual;

/// <summary>One trail from the pool, live from Begin until End.</summary>
public sealed class Trail
{
    private readonly TrailStyle _style;
    /// <summary>
    /// Indexed in step with the style's Puffs.
    /// </summary>
    private readonly RateDebt[] _debts;
    private readonly RibbonRing<Vector3>? _ring;
    private LineRenderer? _line;
    private Vector3 _last;
    private int _key;
    internal bool Live;
    private float _fadeEnds;
    private Sprite _flame = Sprite.None;
    private Sprite _glow = Sprite.None;
    private Vector3 _direction = Vector3.down;
    /// <summary>
    /// -1 means no Move yet in this run. The first Move only records the position and time and
    /// emits no puffs.
    /// </summary>
    private float _lastTime = -1f;

    internal Trail(TrailStyle style)
    {
        _style = style;
        _debts = new RateDebt[style.Puffs.Length];
        if (style.RibbonPoints >= 2)
        {
            // The ring exists only for two or more points. Trails.Rent makes a line under the same
            // rule.
            _ring = new RibbonRing<Vector3>(style.RibbonPoints, style.RibbonStep);
        }
    }

    internal TrailStyle Style => _style;

    public bool Alive => Live;

    internal void Begin(Vector3 start, LineRenderer? line)
    {
        Live = true;
        // A fresh key per Begin lets recordings tell apart two runs of one pooled trail.
        _key = Fx.NewKey();
        _last = start;
        // Without this reset, a reused trail's first step would count the time since its previous
        // run.
        _lastTime = -1f;
        _direction = Vector3.down;
        for (var i = 0; i < _debts.Length; i++)
        {
            // Reset, so a fraction owed from the previous run does not emit at the start of this
            // one.
            _debts[i].Reset();
        }

        _line = line;
        if (_ring != null && line != null)
        {
            // Every point starts at the head, so the line begins collapsed rather than drawing the
            // last run's path.
            _ring.Reset(start, Scene.Now);
            line.gameObject.SetActive(true);
            for (var i = 0; i < _ring.Count; i++)
            {
                line.SetPosition(i, start);
            }
        }

        var style = _style;
        if (style.Flame != null)
        {
            var spawn = SpriteSpawn.Of(style.Flame, SpriteFace.Streak, start,
                1f, style.FlameSize, style.FlameSize,
                style.FlameColour, style.FlameColour);
            // Matches the default straight-down direction until the first real move turns the
            // streak.
            spawn.Velocity = Vector3.down;
            spawn.Aspect = style.FlameAspect;
            spawn.Flip = true;
            spawn.FlipFps = style.FlameFps;
            // Heads show at full strength on their first frame.
            spawn.FadeIn = 0f;
            _flame = SpritePool.Attach(spawn);
        }

        if (style.Glow != null)
        {
            var spawn = SpriteSpawn.Of(style.Glow, SpriteFace.Camera, start,
                1f, style.GlowSize, style.GlowSize, style.GlowColour, style.GlowColour);
            spawn.FadeIn = 0f;
            spawn.Cell = 0;
            _glow = SpritePool.Attach(spawn);
        }
    }

    /// <summary>Position along the effect's path and, via progress, along its puffs.</summary>
    public void Move(Vector3 position, float progress)
    {
        if (!Live)
        {
            return;
        }

        if (Recording.Watched)
        {
            Recording.Effect(new ShownEffect(ShownKind.Trail, 0, _key, position, default, progress, Color.white,
                true, 0f, 0f, _style));
        }

        var now = Scene.Now;
        var style = _style;
        // The head's own direction: the way it is moving. Falls back to straight down until it has moved.
        var moved = position - _last;
        // A move under 1 mm (squared 1e-6) keeps the previous direction rather than normalising a
        // near-zero vector.
        if (moved.sqrMagnitude > 1e-6f)
        {
            _direction = moved.normalized;
        }

        var center = position - _direction * style.HeadBack;
        // Breath and pulse vary with time, not distance, so standing still does not freeze the flicker.
        var breath = 1f - style.Flicker + style.Flicker * Mathf.Sin(now * 53f);
        if (_flame.Alive)
        {
            SpritePool.Move(_flame, center, _direction);
            // Flame length over width is aspect × (1 + growth × progress) × breath. Defaults at
            // progress 1 and full breath give 2.2 × 2.3 = 5.06.
            SpritePool.Resize(_flame, style.FlameSize,
                style.FlameAspect * (1f + style.FlameGrowth * progress) * breath);
        }

        if (_glow.Alive)
        {
            SpritePool.Move(_glow, center, Vector3.zero);
            // The glow pulses by half as much: with Flicker 0.15 its scale runs from 1.03 to 1.075
            // of GlowSize.
            SpritePool.Resize(_glow, style.GlowSize * (1f - style.Flicker * 0.5f + style.Flicker * breath), 1f);
        }

        DrawRibbon(position, now);

        // Puffs need a previous time, so the first Move after Begin emits none.
        if (_lastTime >= 0f)
        {
            // Capped, so a late frame spends one step's budget and never a spiral of the ones it missed.
            var step = System.Math.Min(now - _lastTime, 0.25f);
            for (var i = 0; i < style.Puffs.Length; i++)
            {
                var puff = style.Puffs[i];
                // Past the stop point the debt is dropped, so a later return below it starts from
                // nothing rather than a burst.
                if (progress >= puff.StopAt)
                {
                    _debts[i].Reset();
                    continue;
                }

                var owed = _debts[i].Take(puff.PerSecond, step);
                for (var emit = 0; emit < owed; emit++)
                {
                    // A random point along the stretch the head covered since the last move.
                    Puff(puff, Vector3.Lerp(_last, position, SpritePool.Rnd()), progress);
                }
            }
        }

        // Updated only after the puffs, so their lerp spans the stretch just covered.
        _last = position;
        _lastTime = now;
    }

    /// <summary>Samples the head into the ribbon and redraws the line from it.</summary>
    private void DrawRibbon(Vector3 position, float now)
    {
        if (_ring == null || _line == null || _line.WasCollected)
        {
            return;
        }

        _ring.Sample(position, now);
        for (var i = 0; i < _ring.Count; i++)
        {
            _line.SetPosition(i, _ring[i]);
        }
    }

    /// <summary>True once the ribbon has nothing left to show: done with, the caller drops it.</summary>
    internal bool Fade(float now)
    {
        // Done when there is no line left or the fade window has passed. The line is then hidden
        // for reuse.
        if (_line == null || _line.WasCollected || now >= _fadeEnds)
        {
            if (_line != null && !_line.WasCollected)
            {
                _line.gameObject.SetActive(false);
            }

            return true;
        }

        // The stopped head is sampled again as time moves on, so the ribbon keeps updating after
        // Stop.
        DrawRibbon(_last, now);
        return false;
    }

    // ------------------------------------------------------------------ puffs

    private static void Puff(TrailPuff puff, Vector3 at, float progress)
    {
        // Separate RNG draws for size, spawn and velocity, each jittered independently, so no puff is its
        // sibling scaled.
        var size = puff.Size * (1f + puff.SizeGrowth * progress) * (1f + SpritePool.Range(-puff.SizeJitter, puff.SizeJitter));
        var life = puff.Life * (1f + SpritePool.Range(-puff.LifeJitter, puff.LifeJitter));
        var angle = SpritePool.Rnd() * Mathf.PI * 2f;
        // The square root spreads puffs evenly over the disc's area instead of bunching them at
        // its centre.
        var spread = puff.Spread * Mathf.Sqrt(SpritePool.Rnd());
        var jitter = puff.VelocityJitter;
        var origin = at + puff.Offset + new Vector3(
            Mathf.Cos(angle) * spread, size * puff.LiftBySize, Mathf.Sin(angle) * spread);
        var velocity = puff.Velocity + new Vector3(
            SpritePool.Range(-jitter.x, jitter.x),
            SpritePool.Range(-jitter.y, jitter.y),
            SpritePool.Range(-jitter.z, jitter.z));

        // A channel puff takes only the start colour. SizeEnd, Colour1, Drag, Flip and Spin apply
        // only to sheet puffs.
        if (puff.Channel != null)
        {
            puff.Channel.Emit(origin, velocity, size, life, puff.Colour0, puff.Priority);
            return;
        }

        if (puff.Sheet == null)
        {
            return;
        }

        var spawn = SpriteSpawn.Of(puff.Sheet, SpriteFace.Camera, origin, life,
            size, size * puff.SizeEnd, puff.Colour0, puff.Colour1);
        spawn.Velocity = velocity;
        spawn.Drag = puff.Drag;
        spawn.Flip = puff.Flip;
        // Each puff spins at a random rate within ±Spin.
        spawn.Spin = SpritePool.Range(-puff.Spin, puff.Spin);
        spawn.Priority = puff.Priority;
        SpritePool.Emit(spawn);
    }

    /// <summary>Done with it: hands the trail back to Trails, which lets its ribbon fade before reusing it.</summary>
    public void End()
    {
        // Return ignores a trail that is no longer live, so a second End does nothing.
        Trails.Return(this);
    }

    internal void Stop()
    {
        if (Recording.Watched)
        {
            Recording.Effect(new ShownEffect(ShownKind.TrailStop, 0, _key, default, default, float.NaN, Color.white,
                true, 0f, 0f, null));
        }

        Live = false;
        SpritePool.Kill(_flame);
        SpritePool.Kill(_glow);
        _flame = _glow = Sprite.None;
        // The fade lasts one step per ring point plus one. For example, 20 points at 1/60 s give
        // 0.35 s. A trail without a ribbon is done at once.
        _fadeEnds = _ring == null ? 0f : Scene.Now + (_ring.Count + 1) * _ring.Step;
    }

    /// <summary>Stops drawing now, with nothing left to fade.</summary>
    internal void Hide()
    {
        // A fade end of 0 makes the next Fade report done.
        _fadeEnds = 0f;
        if (_line != null && !_line.WasCollected)
        {
            _line.gameObject.SetActive(false);
        }
    }

    /// <summary>Destroys the ribbon GameObject: the free set is being emptied.</summary>
    internal void Discard()
    {
        if (_line != null && !_line.WasCollected)
        {
            Object.Destroy(_line.gameObject);
        }

        _line = null;
    }

    /// <summary>Whether the style draws a ribbon.</summary>
    internal bool HasRibbon => _ring != null;

    internal LineRenderer? Line => _line;
}
