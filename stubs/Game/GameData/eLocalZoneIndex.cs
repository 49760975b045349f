// Stand-in for the game's eLocalZoneIndex, written from ForgeCore's callers.

namespace GameData;

public enum eLocalZoneIndex
{
}
