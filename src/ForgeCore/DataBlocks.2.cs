/*
 * Clones, checks and adds game data blocks for a mod. Check and Add both go through
 * NativeDataBlockTables, but only Add changes the tables. AddAll turns the table's outcome into a
 * DataBlockResult and logs each failure under the mod's id.
 */
namespace ForgeCore;

public static class DataBlocks
{
    /// <summary>
    /// The clone only gets a new name, id and enabled flag; it is not added to any table until it
    /// is passed to Add or AddAll.
    /// </summary>
    public static T Clone<T>(T donor, string name, uint id) where T : GameData.GameDataBlockBase<T>
    {
        if (donor == null) throw new ArgumentNullException(nameof(donor));
        var clone = ((Il2CppSystem.Object)donor).MemberwiseClone().Cast<T>(); // new object, not a second reference
        clone.name = name;
        clone.persistentID = id;
        clone.internalEnabled = true;
        return clone;
    }

	
    /// <summary>
    /// Classifies the block's id and name against the tables without adding it, and the out value
    /// is discarded.
    /// </summary>
    public static DataBlockResult Check<T>(string modId, T block) where T : GameData.GameDataBlockBase<T>
    {
        if (block == null) throw new ArgumentNullException(nameof(block));
        return NativeDataBlockTables.Classify(
            typeof(T), modId, block.persistentID, block.name, out _);
    }

    public static DataBlockResult Add<T>(string modId, T block) where T : GameData.GameDataBlockBase<T>
    {
        if (block == null) throw new ArgumentNullException(nameof(block));
        return AddAll(modId, new object[] { block });
    }

    /// <summary>
    /// Returns Added, AlreadyLoaded, Conflict or ReadbackFailed; only a failed rollback reaches the
    /// caller as an exception.
    /// </summary>
    public static DataBlockResult AddAll(string modId, IReadOnlyList<object> blocks)
    {
        try
        {
            // A count of zero means nothing new was added, which is reported as AlreadyLoaded.
            return NativeDataBlockTables.Add(modId, blocks)
                == 0 ? DataBlockResult.AlreadyLoaded : DataBlockResult.Added;
        }
        catch (NativeDataBlockConflictException e)
        {
            Log.For(modId).Error("core-data-blocks-refused",
                "Data blocks refused: " + e.Message + ".");
            return DataBlockResult.Conflict;
        }
        catch (NativeDataBlockRollbackException e)
        {
            Log.For(modId).Error("core-data-blocks-could-not-be-removed",
                "Data blocks could not be removed again after a failed add: " + e.InnerException?.Message);
            // Rethrown instead of being mapped to a result, so the caller cannot take this case
            // for an ordinary refusal.
            throw;
        }
        catch (Exception e)
        {
            Log.For(modId).Error("core-data-blocks-were-not-added-all",
                "Data blocks were not added (all removed again): " + e.Message);
            return DataBlockResult.ReadbackFailed;
        }
    }
}
