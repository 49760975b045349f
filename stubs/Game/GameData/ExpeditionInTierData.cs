// Stand-in for the game's ExpeditionInTierData, written from ForgeCore's callers.

namespace GameData;

/// <summary>One expedition of a rundown tier.</summary>
public class ExpeditionInTierData : Il2CppSystem.Object
{
    public ExpeditionInTierData(nint pointer) : base(pointer)
    {
    }

    public ExpeditionInTierData() : base(0)
    {
    }

    public bool Enabled = true;

    public uint LevelLayoutData;

    public DescriptiveData Descriptive;

    public ExpeditionSeeds Seeds = new();

    /// <summary>The host and session seeds the game stored with the expedition's selection.</summary>
    public int HostSeed;

    public int SessionSeed;

    public void GetSeeds(out int hostIDSeed, out int sessionSeed)
    {
        hostIDSeed = HostSeed;
        sessionSeed = SessionSeed;
    }

    /// <summary>How the expedition is named.</summary>
    public class DescriptiveData : Il2CppSystem.Object
    {
        public DescriptiveData(nint pointer) : base(pointer)
        {
        }

        public DescriptiveData() : base(0)
        {
        }

        public string Prefix = "";

        public bool SkipExpNumberInName;
    }

    /// <summary>The expedition's level seeds.</summary>
    public class ExpeditionSeeds : Il2CppSystem.Object
    {
        public ExpeditionSeeds(nint pointer) : base(pointer)
        {
        }

        public ExpeditionSeeds() : base(0)
        {
        }

        public int BuildSeed;
    }

    public bool IsSinglePlayer;

    public bool SecondaryLayerEnabled;

    public bool ThirdLayerEnabled;

    public bool ExcludeFromProgression;
}
