using System.Collections.Generic;
using GameData;
using GTFO.API;
using UnityEngine;
using ForgeCore;

namespace ForgeUI;

/// <summary>
/// A one-line announcement in the centre of the HUD: many mods may queue announcements,
/// requests wait in priority order and the board shows one line at a time. It pops in, blinks
/// in, holds, and fades out.
/// </summary>
public sealed class HudBanner
{
    internal HudBanner(string id, int priority) => (Id, Priority) = (id, priority);

    /// The registered ID, the board's queue key.
    public string Id { get; }
    public int Priority { get; }

    /// If your request is the one showing right now — false while it waits its turn.
    public bool IsShowing => BannerView.Queue.Current?.Owner == this;

    /// Replace your pending or showing announcement with a new one.
    public void Show(UIText text, NoticeTone tone = NoticeTone.Info, float seconds = 2.5f, UIText sub = null)
    {
        // Texts are resolved against this banner's own Id.
        var texts = UIKit.TextsOf(Id);
        // Null text or sub becomes empty. Empty text later draws nothing but still holds the board
        // for its turn.
        BannerView.Request(this, (text ?? UIText.Empty).In(texts), tone, seconds, (sub ?? UIText.Empty).In(texts));
    }

    /// Take your announcement off the board.
    public void Hide() => BannerView.Queue.Hide(this, Frame.GameTime);

    public void Remove() => BannerView.Unregister(this);
}

internal sealed class BannerView : HudWidget
{
    internal static readonly BannerQueue Queue = new();
    private static readonly List<HudBanner> Handles = [];
    private static readonly List<BannerQueue.Request> Expired = [];

    private static BannerView _view;

    private const float PopSeconds = 0.18f;
    private const float BlinkSeconds = 0.9f;
    private const float MainPx = 46f;
    private const float SubPx = 18f;

    private HudCanvas _canvas;
    private int _version = -1;
    private Color _colour;

    internal static HudBanner Register(UIKitMod mod, string name, int priority)
    {
        // A null id from Full means the name was refused; no banner is made.
        var id = mod.Full(name, "banner");
        if (id == null)
        {
            return null;
        }
        // A duplicate id returns null instead of the existing handle, matching the teammate tag
        // registry.
        foreach (var existing in Handles)
        {
            if (existing.Id == id)
            {
                Plugin.Error("ui-banner-not-added-id-already-registered", "Banner not added: the ID '" + id + "' is already registered.");
                return null;
            }
        }
        // One view is shared by all banners. It is created on first register and hidden until a
        // request shows.
        if (_view == null)
        {
            _view = Hud.Add<BannerView>(ModIds.Join("EvtaNix.ForgeCore", "Banner"), new BannerView(),
                new HudSlot(HudRegion.CenterBanner, 0, 600f, 100f, 0, 0f));
            if (_view == null)
            {
                return null;
            }
            _view.Visible = false;
        }
        var banner = new HudBanner(id, priority);
        Handles.Add(banner);
        return banner;
    }

    internal static void Unregister(HudBanner banner)
    {
        // Pending or showing requests are taken off the queue first, so a removed handle never
        // reaches the board.
        Queue.Hide(banner, Frame.GameTime);
        Handles.Remove(banner);
    }

    internal static void Request(HudBanner banner, string text, NoticeTone tone, float seconds, string sub) =>
        Queue.Show(banner, banner.Id, banner.Priority, text, tone, seconds, sub, Frame.GameTime);

    internal override void Build(HudElement hud)
    {
        _canvas = new HudCanvas(hud, -100, -50, -5, -20, 0, false);
        _version = -1;
    }

    internal override void Prepare(HudElement hud, float now)
    {
        // The list is reused every frame to avoid allocating.
        Expired.Clear();
        Queue.Tick(now, Expired);
        var request = Queue.Current;
        hud.Visible = request != null;
        // The slot is recomputed only when the queue version changes, not every frame.
        if (request == null || Queue.Version == _version)
        {
            return;
        }
        _version = Queue.Version;
        // Info uses the bright text colour; other tones take their own colour.
        _colour = request.Tone == NoticeTone.Info ? UIKitColors.Bright : UIKitColors.Of(request.Tone);
        // The slot fits the announcement at its largest size (the pop start) so the backdrop
        // never shifts mid-show.
        Hud.SetSlot(hud, new HudSlot(HudRegion.CenterBanner, request.Priority,
            TextWidth.Estimate(request.Text, MainPx) + 40f, request.Sub.Length > 0 ? 110f : 80f, 0, 0f));
    }

    internal override void Tick(HudElement hud, float now, float dt)
    {
        if (_canvas == null || !_canvas.Begin())
        {
            return;
        }
        var request = Queue.Current;
        var age = now - Queue.Started;
        // Begin has succeeded, so End is still called on the early exit.
        if (request == null || request.Text.Length == 0)
        {
            _canvas.End();
            return;
        }
        // Blink-lit in, held, then faded out once the request's seconds are over.
        var alpha = age < BlinkSeconds ? 0.3f + 0.7f * Ease.Blink(age, 3.4f) : 1f;
        if (age >= request.Seconds)
        {
            // The fade lasts 0.5 s past Seconds. With 2.5 s, the line is gone at age 3.0 s.
            alpha *= 1f - Ease.InCubic((age - request.Seconds) / 0.5f);
        }
        // The scale starts at 0.75 and reaches 1 after 0.18 s; 46 px begins at 34.5 px.
        var popScale = 0.75f + 0.25f * Ease.OutBack(age / PopSeconds);
        var main = MainPx * popScale;
        var mainWidth = TextWidth.Estimate(request.Text, main);
        // The underline grows out to the text's width.
        var lit = mainWidth * Ease.OutCubic(age / 0.35f);
        _canvas.Text(request.Text, 0f, 0f, main, UIKitColors.Faded(_colour, alpha), HudAlign.Centre, bold: true);
        // The underline sits 0.62 of the current size below the text, so it follows the pop.
        _canvas.Rect(0f, -main * 0.62f, lit, 2f, UIKitColors.Faded(UIKitColors.Accent, alpha));
        if (request.Sub.Length > 0)
        {
            _canvas.Text(request.Sub, 0f, -main * 0.62f - 20f, SubPx, UIKitColors.Faded(UIKitColors.Text, alpha), HudAlign.Centre);
        }
        _canvas.End();
    }
}
