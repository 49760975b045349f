// Stand-in for the game's eSessionCommandType, written from ForgeCore's callers (which name no value: SoloDrop
// casts 3, ending the session).
namespace SNetwork;

public enum eSessionCommandType { }
