// Stand-in for the game's language list (Localization.Language), written from ForgeCore's callers.
namespace Localization;

public enum Language
{
    InvalidLanguage,
    English,
}
