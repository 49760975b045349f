// Stand-in for the game's text entry point (Localization.Text), written from ForgeCore's callers.
namespace Localization;

public static class Text
{
    /// <summary>The game's text service; none until the start or a test sets one.</summary>
    public static GameDataTextLocalizationService TextLocalizationService { get; set; }

    /// <summary>The text of a text block in the current language, from the service; null where there is none.</summary>
    public static string Get(uint id) =>
        TextLocalizationService?.TryCast<GameDataTextLocalizationService>() is { } service
        && service.m_texts.TryGetValue(id, out var text) ? text : null;
}
