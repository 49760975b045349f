namespace ForgeUI;

/// <summary>Menu texts in the menu's tones.</summary>
internal static class MenuText
{
    /// <summary>The text coloured in a tone of the menu's palette.</summary>
    internal static string Tint(string text, MenuTone tone)
        => "<color=#" + MenuLook.Hex(tone switch
        {
            MenuTone.Dim => MenuLook.Dim,
            MenuTone.Alert => UIKitColors.Alert,
            MenuTone.Warn => MenuLook.Amber,
            MenuTone.Mark => MenuLook.Amber,
            _ => MenuLook.Text,
        }) + ">" + text + "</color>";
}
