using System;

namespace ForgeUI.Internal;

/// <summary>
/// A yes-or-no question a mod asks the player (UIKitMod.Confirm): its title, its text and the words of its two
/// answers, read in the language shown, and who hears the answer.
/// </summary>
internal sealed class ConfirmQuestion
{
    private readonly UIText _title, _body, _yes, _no;
    private readonly Action<ConfirmAnswer> _answered;

    internal ConfirmQuestion(UIKitMod mod, UIText title, UIText body, Action<ConfirmAnswer> answered, UIText? yes, UIText? no)
    {
        Mod = mod;
        _title = title ?? UIText.Empty;
        _body = body ?? UIText.Empty;
        _answered = answered;
        _yes = yes;
        _no = no;
    }

    /// <summary>The mod that asks.</summary>
    internal UIKitMod Mod { get; }

    internal string TitleText => _title.In(Mod.Texts);
    internal string BodyText => _body.In(Mod.Texts);
    /// <summary>The yes word: the mod's own, or ForgeCore's.</summary>
    internal string YesText => _yes != null ? _yes.In(Mod.Texts) : UIKit.Kit.Text("confirm.yes");
    internal string NoText => _no != null ? _no.In(Mod.Texts) : UIKit.Kit.Text("confirm.no");

    /// <summary>Tells the asker the answer; a failing handler is logged.</summary>
    internal void Answer(ConfirmAnswer answer)
    {
        try { _answered?.Invoke(answer); }
        catch (Exception e) { Plugin.Error("ui-confirmation-answer-handler-failed", $"{Mod.Id}: the handler of a confirmation's answer failed: {e}"); }
    }
}
