// Stand-in for the game's text entry point (Localization.Text), written from ForgeCore's callers.
namespace Localization;

public static class Text
{
    /// <summary>The game's text service; none until the start or a test sets one.</summary>
    public static Il2CppSystem.Object TextLocalizationService { get; set; }
}
