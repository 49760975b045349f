// Stand-in for the game's SNet_SyncManager, written from ForgeCore's callers.
using System.Runtime.CompilerServices;

namespace SNetwork;

/// <summary>Keeps the session's master in step.</summary>
public class SNet_SyncManager : Il2CppSystem.Object
{
    public SNet_SyncManager(nint pointer) : base(pointer) { }
    public SNet_SyncManager() : base(0) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnFoundMaster()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnFoundNewMasterDuringMigration()
    {
    }

    /// <summary>A session command; each is taken.</summary>
    public bool SessionCommand(eSessionCommandType command, int argument) => true;
}
