// Stand-in for the game's text service over the text data blocks (Localization.GameDataTextLocalizationService),
// written from ForgeCore's callers.
namespace Localization;

public class GameDataTextLocalizationService : Il2CppSystem.Object
{
    public GameDataTextLocalizationService(nint pointer) : base(pointer)
    {
    }

    public GameDataTextLocalizationService() : base(0)
    {
    }

    /// <summary>The active language's texts by text block ID.</summary>
    public Dictionary<uint, string> m_texts = new();

    public Language CurrentLanguage { get; set; }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SetCurrentLanguage(Language language) => CurrentLanguage = language;
}
