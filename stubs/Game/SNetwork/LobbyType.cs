// Stand-in for the game's LobbyType, written from ForgeCore's callers (which name no value: they pass the default).
namespace SNetwork;

public enum LobbyType { }
