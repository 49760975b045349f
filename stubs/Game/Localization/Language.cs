// Stand-in for the game's language list (Localization.Language), written from ForgeCore's callers.
namespace Localization;

public enum Language
{
    InvalidLanguage,
    English,
    French,
    Italian,
    German,
    Spanish,
    Russian,
    Portuguese_Brazil,
    Polish,
    Japanese,
    Korean,
    ChineseTraditional,
    ChineseSimplified,
}
