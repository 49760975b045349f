// Stand-in for the game's pPlayer, written from ForgeCore's callers: a player as it travels in network data.
namespace SNetwork;

public struct pPlayer
{
    public ulong lookup;

    public bool TryGetPlayer(out SNet_Player player) => SNet.TryGetPlayer(lookup, out player);

    public void SetPlayer(SNet_Player player) => lookup = player?.Lookup ?? 0;
}
