// Stand-in for the game's text data block (GameData.TextDataBlock), written from ForgeCore's callers.
namespace GameData;

public class TextDataBlock : GameDataBlockBase<TextDataBlock>
{
    public TextDataBlock(nint pointer) : base(pointer)
    {
    }

    public TextDataBlock() : base(0)
    {
    }

    public string English;

    /// <summary>The block's text in a language: the English text, the only one this stand-in holds.</summary>
    public string GetText(Localization.Language language, bool forceEnglish) => English;

    /// <summary>The block's translations, one per language other than English.</summary>
    public LanguageData French;
    public LanguageData Italian;
    public LanguageData German;
    public LanguageData Spanish;
    public LanguageData Russian;
    public LanguageData Portuguese_Brazil;
    public LanguageData Polish;
    public LanguageData Japanese;
    public LanguageData Korean;
    public LanguageData Chinese_Traditional;
    public LanguageData Chinese_Simplified;
}
