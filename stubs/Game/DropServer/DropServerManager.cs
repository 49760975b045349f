// Stand-in for the game's DropServerManager, written from ForgeCore's callers.

namespace DropServer;

/// <summary>The progression server's messages.</summary>
public class DropServerManager : Il2CppSystem.Object
{
    public DropServerManager(nint pointer) : base(pointer)
    {
    }

    public DropServerManager() : base(0)
    {
    }

    /// <summary>The progression of one rundown, as the server answers it.</summary>
    public class RundownProgressionResponse : Il2CppSystem.Object
    {
        public RundownProgressionResponse(nint pointer) : base(pointer)
        {
        }

        public RundownProgressionResponse() : base(0)
        {
        }

        public string rundownName;

        public RundownProgression rundownProgression;

        public bool updateCurrentRundown;
    }
}
