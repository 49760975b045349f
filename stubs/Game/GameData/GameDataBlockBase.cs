// Stand-in for the game's data-block base (GameData.GameDataBlockBase<T>), written from ForgeCore's callers: each block
// table keeps its rows in a wrapper list, a map by persistent ID and a map by name, all static per table.
namespace GameData;

public class GameDataBlockBase<T> : Il2CppSystem.Object where T : GameDataBlockBase<T>
{
    public GameDataBlockBase(nint pointer) : base(pointer)
    {
    }

    public GameDataBlockBase() : base(0)
    {
    }

    public string name;
    public uint persistentID;
    public bool internalEnabled;

    /// <summary>The row's place in its table's wrapper list.</summary>
    public int Index { get; set; }

    public static GameDataBlockWrapper<T> Wrapper = new();
    public static Dictionary<uint, T> s_blockByID = new();
    public static Dictionary<string, uint> s_blockIDByName = new();

    /// <summary>The row with this persistent ID, or null.</summary>
    public static T GetBlock(uint id) => s_blockByID.TryGetValue(id, out var block) ? block : null;

    public static T[] GetAllBlocks() => Wrapper.Blocks.ToArray();

    /// <summary>Whether the table holds any row.</summary>
    public static bool IsLoaded() => Wrapper.Blocks.Count > 0;
}

/// <summary>The list of one table's rows.</summary>
public class GameDataBlockWrapper<T>
{
    public List<T> Blocks = new();
}
