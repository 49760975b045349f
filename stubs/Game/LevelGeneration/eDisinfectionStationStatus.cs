// Stand-in for the game's eDisinfectionStationStatus, written from ForgeCore's callers.

namespace LevelGeneration;

public enum eDisinfectionStationStatus
{
}
