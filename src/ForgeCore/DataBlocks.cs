/*
 * Clones, checks and registers game data blocks through the native data block tables, and turns
 * their outcomes and exceptions into a result value.
 */
using System;
using System.Collections.Generic;
using GameData;

namespace ForgeCore;

public static class DataBlocks
{
    public static T Clone<T>(T donor, string name, uint id) where T : GameDataBlockBase<T>
    {
        if (donor == null) throw new ArgumentNullException(nameof(donor));
        // MemberwiseClone on the Il2Cpp object gives a shallow copy, so any referenced objects are
        // shared with the donor; only name, id and enabled flag are set afresh.
        var clone = ((Il2CppSystem.Object)donor).MemberwiseClone().Cast<T>();
        clone.name = name;
        clone.persistentID = id;
        clone.internalEnabled = true;
        return clone;
    }

    public static DataBlockResult Check<T>(string modId, T block) where T : GameDataBlockBase<T>
    {
        if (block == null) throw new ArgumentNullException(nameof(block));
        // Classification only: the block is compared against the tables and nothing is added.
        return NativeDataBlockTables.Classify(typeof(T), modId, block.persistentID, block.name, out _, null);
    }

    public static DataBlockResult Add<T>(string modId, T block) where T : GameDataBlockBase<T>
    {
        if (block == null) throw new ArgumentNullException(nameof(block));
        // A single block goes through the same batch path as AddAll.
        return AddAll(modId, new object[] { block });
    }

    public static DataBlockResult AddAll(string modId, IReadOnlyList<object> blocks)
    {
        try
        {
            // A count of zero from the tables maps to AlreadyLoaded; any other count maps to
            // Added.
            return NativeDataBlockTables.Add(modId, blocks) == 0 ? DataBlockResult.AlreadyLoaded : DataBlockResult.Added;
        }
        catch (NativeDataBlockConflictException e)
        {
            Log.For(modId).Error("core-data-blocks-refused", "Data blocks refused: " + e.Message + ".");
            return DataBlockResult.Conflict;
        }
        catch (NativeDataBlockAuditException)
        {
            // Audit failures come back without a log line here, unlike conflicts and other
            // failures.
            return DataBlockResult.AuditFailed;
        }
        catch (Exception e)
        {
            // Any other exception is logged and reported as ReadbackFailed.
            Log.For(modId).Error("core-data-blocks-were-not-added-all", "Data blocks were not added (all removed again): " + e.Message);
            return DataBlockResult.ReadbackFailed;
        }
    }
}
