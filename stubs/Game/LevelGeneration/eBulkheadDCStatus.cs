// Stand-in for the game's eBulkheadDCStatus, written from ForgeCore's callers.

namespace LevelGeneration;

public enum eBulkheadDCStatus
{
}
