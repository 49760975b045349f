// Stand-in for the game's SNet_SyncManager, written from ForgeCore's callers.
using System.Runtime.CompilerServices;

namespace SNetwork;

/// <summary>Keeps the session's master in step.</summary>
public class SNet_SyncManager : Il2CppSystem.Object
{
    public SNet_SyncManager(nint pointer) : base(pointer) { }
    public SNet_SyncManager() : base(0) { }

    /// <summary>How often a master was found, and found during a migration.</summary>
    public int MastersFound;
    public int MigrationMastersFound;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnFoundMaster() => MastersFound++;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnFoundNewMasterDuringMigration() => MigrationMastersFound++;

    /// <summary>The session commands sent, in order; each is taken.</summary>
    public readonly List<(eSessionCommandType Command, int Argument)> SessionCommands = new();

    public bool SessionCommand(eSessionCommandType command, int argument)
    {
        SessionCommands.Add((command, argument));
        return true;
    }
}
