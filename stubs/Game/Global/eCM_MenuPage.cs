// Stand-in for the game's eCM_MenuPage, written from ForgeCore's callers.

/// <summary>The main menu's pages, numbered as SoloDrop spells them out.</summary>
public enum eCM_MenuPage
{
    None = 0,
    Startup_Intro = 6,
    Startup_Title = 7,
    Rundown = 8,
    Rundown_New = 9,
    CMP_SETTINGS = 10,
    Squad_select = 13,
    NotRelevant = 20,
}
