// Stand-in for the game's BoosterImplantManager, written from ForgeCore's callers.

namespace BoosterImplants;

/// <summary>The players' boosters. Current is set by a test.</summary>
public class BoosterImplantManager : Il2CppSystem.Object
{
    public BoosterImplantManager(nint pointer) : base(pointer)
    {
    }

    public BoosterImplantManager() : base(0)
    {
    }

    public static BoosterImplantManager Current { get; set; }

    public Il2CppSystem.Collections.Generic.List<BoosterPlayer> m_boosterPlayers = new();

    public class BoosterPlayer : Il2CppSystem.Object
    {
        public BoosterPlayer(nint pointer) : base(pointer)
        {
        }

        public BoosterPlayer() : base(0)
        {
        }

        public Il2CppSystem.Collections.Generic.List<BoosterImplantData> BoosterImplantDatas = new();
    }

    public class BoosterImplantData : Il2CppSystem.Object
    {
        public BoosterImplantData(nint pointer) : base(pointer)
        {
        }

        public BoosterImplantData() : base(0)
        {
        }

        public uint BoosterImplantID;
    }
}
