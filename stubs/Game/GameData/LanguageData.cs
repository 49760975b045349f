// Stand-in for the game's translation of a text block into one language (GameData.LanguageData), written from
// ForgeCore's callers.
namespace GameData;

public class LanguageData : Il2CppSystem.Object
{
    public LanguageData(nint pointer) : base(pointer)
    {
    }

    public LanguageData() : base(0)
    {
    }

    public string Translation;
}
