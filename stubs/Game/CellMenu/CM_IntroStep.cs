// Stand-in for the game's CM_IntroStep, written from ForgeCore's callers.

namespace CellMenu;

public enum CM_IntroStep
{
    Startup = 0,
}
