/*
 * Publishes new rows into the game's native data block tables by reflection, and keeps them in
 * step with a shared ownership ledger. Register deserializes JSON definitions through the native
 * CellJSON serializer, while Add takes block objects that are already built. Both check the whole
 * batch for identity, field and collision problems before Publish touches any table. Publish
 * appends each row to the table's wrapper list and to its ID and name dictionaries, reads every
 * row back, then updates text localization and records ownership in DataBlockLedger. On any
 * failure it undoes the additions in reverse and verifies the undo; an incomplete undo is stored
 * in LastRollbackFailure, which makes later Register and Add calls throw while it is set.
 */
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ForgeCore;

public static partial class NativeDataBlockTables {
    /// <summary>
    /// Binding flags for member lookups on tables and blocks; FlattenHierarchy lets public and
    /// protected static members declared on a base type be found through the derived block type.
    /// </summary>
    const BindingFlags Members = BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static |
                                 BindingFlags.NonPublic | BindingFlags.FlattenHierarchy;
    const BindingFlags Fields = BindingFlags.Public | BindingFlags.Instance;
    /// <summary>
    /// Maps full type names to resolved types; only successful lookups are stored here.
    /// </summary>
    static readonly Dictionary<string, Type> NativeTypes = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds CellJSON.Deserialize&lt;T&gt; closed over each block type, built on first use per
    /// type.
    /// </summary>
    static readonly Dictionary<Type, MethodInfo> Deserializers = [];
    /// <summary>
    /// Holds the compiled GetBlock and persistentID accessors for each table type, built by
    /// BlockReader.
    /// </summary>
    static readonly Dictionary<Type, NativeBlockReader> BlockReaders = [];

    /// <summary>
    /// Lists, per block type, the JSON keys stripped by WithoutRuntimeState; the sets compare
    /// case-insensitively, so "Active" is removed as well as "active".
    /// </summary>
    static readonly Dictionary<string, HashSet<string>> RuntimeState = new(StringComparer.Ordinal) {
        ["MusicStateDataBlock"] = new(StringComparer.OrdinalIgnoreCase) {
            "active", "nextTrigger", "timeIsClockRelative"
        }
    };

    /// <summary>
    /// Holds the SerializeNoFormatting overload, resolved on the first Serialize call and reused
    /// afterwards.
    /// </summary>
    static MethodInfo? _serializer;

    /// <summary>
    /// Set by Publish when an undo step fails, holding an aggregate of the original failure and
    /// every rollback failure. While it is non-null, Register and Add throw
    /// NativeDataBlockRollbackException before reading their input.
    /// </summary>
    public static Exception? LastRollbackFailure { get; private set; }
    /// <summary>True when a rollback failed and native state can no longer be trusted.</summary>
    public static bool HasUnknownState => LastRollbackFailure != null;

    /// <summary>
    /// Confirms that an existing block's uint fields hold the expected values, keyed by field name.
    /// A field that is not a uint, or holds another value, throws InvalidOperationException; an
    /// unknown field name throws MissingMemberException from Get. An empty dictionary only checks
    /// that the block exists.
    /// </summary>
    public static void RequireSourceLinks(string type, uint sourceId,
                                          IReadOnlyDictionary<string, uint> expected) {
        object block = RequireBlock(type, sourceId);
        foreach (KeyValuePair<string, uint> link in expected) {
            if (Get(block, link.Key) is not uint actual || actual != link.Value) {
                throw new InvalidOperationException("Native source link differs: " + type + "/" + sourceId + "." + link.Key);
            }
        }
    }

    /// <summary>
    /// Consults only the ledger, not the native table. The type is passed without its suffix, so
    /// "Item" looks up the ledger entry for ItemDataBlock.
    /// </summary>
    public static bool IsPublished(string type, uint id) =>
        DataBlockLedger.Shared.OwnerOf(type + "DataBlock", id) is not null;

    /// <summary>
    /// Fetches the block through the cached compiled reader and requires its persistentID to equal
    /// the requested ID, so a null or mismatched GetBlock result throws instead of returning a
    /// wrong row.
    /// </summary>
    public static object RequireBlock(string type, uint id) {
        NativeBlockReader reader = BlockReader(NativeType("GameData." + type + "DataBlock"));
        object? block = reader.Get(id);
        if (block == null || reader.PersistentId(block) != id) {
            throw new InvalidOperationException("Missing native block " + type + "/" + id);
        }
        return block;
    }

    /// <summary>
    /// Checks the entire batch first, then publishes it, rolling back in reverse after a publish
    /// failure. Optional source links guard imports against wrong native data.
    /// </summary>
    public static void Register(IReadOnlyList<NativeDataBlockRegistration> definitions,
                                bool strictFields = false,
                                string owner = "Forge content") {
        ArgumentNullException.ThrowIfNull(definitions);
        // An earlier incomplete rollback leaves native state unknown, so no new batch is
        // attempted.
        Exception? rollbackFailure = LastRollbackFailure;
        if (rollbackFailure != null) {
            throw new NativeDataBlockRollbackException(rollbackFailure);
        }
        // Rows are only collected here; no table is written until Publish, so a failure anywhere
        // in this loop leaves native state untouched.
        List<Prepared> prepared = [];
        // Uniqueness is per block type within the batch. Two Item rows with ID 5 fail here, while
        // an Item row and a Gear row with ID 5 both pass on to Classify.
        HashSet<(string Type, uint ID)> ids = [];
        HashSet<(string Type, string Name)> names = [];

        foreach (NativeDataBlockRegistration definition in definitions) {
            // Rejects a zero ID or an empty name along with any duplicate.
            if (definition.PersistentId == 0 ||
                string.IsNullOrEmpty(definition.Name) ||
                !ids.Add((definition.Type, definition.PersistentId)) ||
                !names.Add((definition.Type, definition.Name))) {
                throw new InvalidOperationException("Duplicate or invalid native block identity: " +
                                                    definition.Name);
            }
            Type table = NativeType("GameData." + definition.Type + "DataBlock");
            // An optional source ID must name an existing block of the same table whose
            // persistentID matches it.
            if (definition.SourceId is uint source) {
                object? sourceBlock = Call(table, "GetBlock", source);
                if (sourceBlock == null || (uint)Get(sourceBlock, "persistentID")! != source) {
                    throw new InvalidOperationException("Missing native source " + definition.Type +
                                                        "/" + source);
                }
            }
            using JsonDocument supplied = JsonDocument.Parse(definition.Json);
            // Check the supplied key set.
            if (strictFields) {
                // The first pass checks only the JSON against the table type, before the native
                // deserializer sees it. Every key must be a public writable field or property, and
                // every value must fit that member's type.
                Validate(supplied.RootElement, table, definition.Name);
            }
            // CellJSON builds the native block object using the game's JSON settings.
            object value = Deserialize(table, definition.Json);
            if (strictFields) {
                // The second pass compares each supplied key with the deserialized object,
                // catching values the deserializer altered or dropped. Keys absent from the JSON
                // are never compared.
                Validate(supplied.RootElement, table, definition.Name, value, true);
            }
            // The JSON itself must carry the registration's persistentID and name, so the
            // dictionaries filled by Publish agree with the block's own fields.
            if ((uint)Get(value, "persistentID") != definition.PersistentId ||
                (string?)Get(value, "name") != definition.Name) {
                throw new InvalidOperationException("Native block identity changed during deserialization: " +
                                                    definition.Name);
            }
            // For Register, any Classify result other than Free aborts the batch, including
            // results that Add would silently skip.
            if (Classify(table, owner, definition.PersistentId, definition.Name, out string reason) !=
                DataBlockResult.Free) {
                throw new NativeDataBlockConflictException(reason);
            }
            // Clone detaches the root element from the JsonDocument that is disposed at the end of
            // this iteration, so Publish can still validate readbacks. Non-strict rows keep no
            // JSON.
            prepared.Add(new Prepared(table, definition, value,
                                      strictFields ? supplied.RootElement.Clone() : null));
        }
        // Reached only after every definition has passed; an empty list writes nothing.
        Publish(prepared, owner);
    }

    /// <summary>Adds prebuilt exact prototype rows after checking the whole batch.</summary>
    internal static int Add(string owner, IReadOnlyList<object> blocks) {
        ArgumentNullException.ThrowIfNull(blocks);
        Exception? rollbackFailure = LastRollbackFailure;
        if (rollbackFailure != null) {
            throw new NativeDataBlockRollbackException(rollbackFailure);
        }
        List<Prepared> prepared = [];
        HashSet<(Type Type, uint Id)> ids = [];
        HashSet<(Type Type, string Name)> names = [];
        // The table type comes from each block's runtime type, so one batch may mix tables; IDs
        // and names must be unique per type.
        foreach (object block in blocks) {
            Type table = block.GetType();
            uint id = (uint)Get(block, "persistentID");
            // A null name becomes empty and is rejected by the identity check.
            string name = (string?)Get(block, "name") ?? "";
            if (id == 0 || name.Length == 0 ||
                !ids.Add((table, id)) ||
                !names.Add((table, name))) {
                throw new InvalidOperationException("Duplicate or invalid native block identity: " +
                                                    name);
            }
            // Unlike Register, only Conflict aborts here; any other non-Free result leaves the
            // block out without error. The return value therefore counts only the rows actually
            // published.
            DataBlockResult status = Classify(table, owner, id, name, out string reason);
            if (status == DataBlockResult.Conflict) {
                throw new NativeDataBlockConflictException(reason);
            }
            if (status == DataBlockResult.Free) {
                // Synthesizes a registration from the block itself, labelled by its type name,
                // because Publish works from Definition.
                prepared.Add(new Prepared(table,
                                          new NativeDataBlockRegistration(Label(table), name, id),
                                          block, null));
            }
        }
        // A batch in which every block was skipped returns 0 without entering Publish.
        if (prepared.Count != 0) {
            Publish(prepared, owner);
        }
        return prepared.Count;
    }

    /// <summary>
    /// Drops a trailing DataBlock suffix, so ItemDataBlock gives Item; a name without the suffix is
    /// returned unchanged.
    /// </summary>
    static string Label(Type table) =>
        table.Name.EndsWith("DataBlock", StringComparison.Ordinal)
            ? table.Name[..^"DataBlock".Length]
            : table.Name;

    /// <summary>
    /// Decides whether a row may be added. The ledger judges the ID first, given the name of any
    /// block already loaded under it. Then the name dictionary is checked, and for items the loaded
    /// prefab slots. reason stays empty when the result is Free.
    /// </summary>
    internal static DataBlockResult Classify(Type table, string owner, uint id, string name,
                                             out string reason) {
        reason = "";
        object ids = Get(table, "s_blockByID");
        object names = Get(table, "s_blockIDByName");
        // loaded is null when the ID is unused. When the ID is taken it holds the existing block's
        // name, or an empty string for a nameless block, so the ledger can tell these cases apart.
        string? loaded = Has(ids, id) ? (string?)Get(Call(ids, "get_Item", id), "name") ?? "" : null;
        DataBlockResult result = DataBlockLedger.Shared.Decide(table.Name, id, owner, name, loaded);
        if (result != DataBlockResult.Free) {
            string? addedBy = DataBlockLedger.Shared.OwnerOf(table.Name, id);
            // Example: row Foo against loaded block Bar at ID 7 in ItemDataBlock gives "Native ID
            // collision: Foo and loaded:Item/Bar / 7", followed by the ledger owner when one is
            // recorded.
            reason = "Native ID collision: " + name + " and loaded:" + Label(table) + "/" + loaded + " / " + id +
                (addedBy is null ? "" : " (added by " + addedBy + ")");
            return result;
        }
        // A name already mapped to any ID is a conflict, even when the ledger allowed the ID.
        if (Has(names, name)) {
            reason = "Native name collision: " + name + " / " + Call(names, "get_Item", name);
            return DataBlockResult.Conflict;
        }
        if (PrefabCollision(table, id) is int mode) {
            reason = "Native item prefab collision: " + name + " / " + id + " in mode " + mode;
            return DataBlockResult.Conflict;
        }
        return DataBlockResult.Free;
    }

    /// <summary>ItemSpawnManager binds item IDs to prefab slots; reject changed prefab identity.</summary>
    static int? PrefabCollision(Type table, uint id) {
        // Only item tables are checked, and only once ItemSpawnManager is loaded; in every other
        // case no collision is reported.
        if (table.Name != "ItemDataBlock" ||
            FindNativeType("ItemSpawnManager") is not Type spawn) {
            return null;
        }
        // Groups as (no property and no field) or a null value. A missing member or an unset
        // static returns null here instead of letting Get throw.
        if (spawn.GetProperty("m_loadedPrefabsPerItemMode", Members) == null &&
            spawn.GetField("m_loadedPrefabsPerItemMode", Members) == null ||
            Get(spawn, "m_loadedPrefabsPerItemMode") is not object prefabs) {
            return null;
        }
        // The per-mode container is either a CLR array or an indexable collection exposing Length.
        // Each entry is a keyed map that is tested for the item ID.
        int count = prefabs is Array list ? list.Length : (int)Get(prefabs, "Length")!;
        for (int i = 0; i < count; i++) {
            object? prefab = prefabs is Array array ? array.GetValue(i) : Call(prefabs, "get_Item", i);
            if (prefab != null && Has(prefab, id)) {
                // Returns the first item mode whose prefab map already contains this ID.
                return i;
            }
        }
        return null;
    }

    /// <summary>
    /// Writes in three phases: add every row, read every row back, then notify localization and
    /// record ownership. Each Attempted flag is set just before its native call, so rollback knows
    /// which writes may have happened even when the call itself threw.
    /// </summary>
    static void Publish(List<Prepared> rows, string owner) {
        try {
            foreach (Prepared row in rows) {
                // The live wrapper list and both dictionaries are captured per row, so readback
                // and rollback compare against and modify exactly these instances.
                row.Blocks = Get(Get(row.Table, "Wrapper"), "Blocks");
                row.ById = Get(row.Table, "s_blockByID");
                row.ByName = Get(row.Table, "s_blockIDByName");
                // Occupancy is checked again immediately before writing, since Classify ran
                // earlier; if the identity is taken, this row is abandoned before any of its
                // writes.
                if (Has(row.ById, row.Definition.PersistentId) ||
                    Has(row.ByName, row.Definition.Name)) {
                    throw new NativeDataBlockConflictException("Native identity became occupied: " +
                                                               row.Definition.Name);
                }
                // Index is set to the position the row is about to take. With 12 existing wrapper
                // rows, Index becomes 12 and Add appends at position 12; readback later uses Index
                // to find the row.
                Set(row.Value, "Index", (int)Get(row.Blocks, "Count"));
                row.BlockAttempted = true; Call(row.Blocks, "Add", row.Value);
                row.IdAttempted = true; Call(row.ById, "Add", row.Definition.PersistentId, row.Value);
                row.NameAttempted = true; Call(row.ByName, "Add", row.Definition.Name,
                                               row.Definition.PersistentId);
                // Set only after the name Add returns, which separates a completed name write from
                // one that threw partway.
                row.NameAdded = true;
            }
            // Readback runs only after all writes, so a row disturbed by a later row's write is
            // still caught.
            foreach (Prepared row in rows) {
                try {
                    // Each row is fetched by ID, by name, by wrapper index and through GetBlock,
                    // and every route must report this row's ID and name.
                    object? byId = Call(Get(row.Table, "s_blockByID"), "get_Item",
                                        row.Definition.PersistentId);
                    object? byName = Call(Get(row.Table, "s_blockIDByName"), "get_Item",
                                          row.Definition.Name);
                    object wrappers = Get(Get(row.Table, "Wrapper"), "Blocks");
                    object? wrapped = Call(wrappers, "get_Item", (int)Get(row.Value, "Index"));
                    object? loaded = Call(row.Table, "GetBlock", row.Definition.PersistentId);
                    if ((uint)Get(byId, "persistentID") != row.Definition.PersistentId ||
                        (uint)byName! != row.Definition.PersistentId ||
                        (uint)Get(wrapped, "persistentID") != row.Definition.PersistentId ||
                        (string?)Get(wrapped, "name") != row.Definition.Name ||
                        loaded == null ||
                        (uint)Get(loaded, "persistentID") != row.Definition.PersistentId ||
                        (string?)Get(loaded, "name") != row.Definition.Name) {
                        throw new InvalidOperationException("Native table readback failed: " +
                                                            row.Definition.Name);
                    }
                    // Strict rows repeat the full field comparison on each route a reader could
                    // use.
                    if (row.Supplied is JsonElement supplied) {
                        Validate(supplied, row.Table, row.Definition.Name + ".byID", byId, true);
                        Validate(supplied, row.Table, row.Definition.Name + ".Wrapper", wrapped, true);
                        Validate(supplied, row.Table, row.Definition.Name + ".GetBlock", loaded, true);
                    }
                    // Each lookup must return this row's object, and the table must still expose
                    // the collections captured while writing; this catches a table that was
                    // replaced after publication.
                    if (!SameObject(byId, row.Value) || !SameObject(wrapped, row.Value) ||
                        !SameObject(loaded, row.Value) ||
                        !SameObject(Get(row.Table, "s_blockByID"), row.ById) ||
                        !SameObject(Get(row.Table, "s_blockIDByName"), row.ByName) ||
                        !SameObject(wrappers, row.Blocks)) {
                        throw new InvalidOperationException("Native publication was replaced: " +
                                                            row.Definition.Name);
                    }
                } catch {
                    // Marks the row as unconfirmed, which makes the later verification pass
                    // stricter for it; the exception is rethrown into the rollback.
                    row.ReadbackFailed = true;
                    throw;
                }
            }
            // Localization and ledger ownership are updated only after every row has read back
            // correctly.
            foreach (Prepared row in rows) {
                Published(row.Value);
            }
            foreach (Prepared row in rows) {
                DataBlockLedger.Shared.Owns(row.Table.Name, row.Definition.PersistentId, owner,
                                           row.Definition.Name);
            }
        } catch (Exception firstFailure) {
            // Each undo step runs in isolation, so one failing step does not stop the rest; every
            // failure is collected.
            List<Exception> rollbackFailures = [];
            void RollbackStep(Action action) {
                try {
                    action();
                } catch (Exception failure) {
                    rollbackFailures.Add(failure);
                }
            }

            // Rows are undone newest first, and within each row in the reverse of the write order:
            // name, then ID, then wrapper row. Reversing lets each removed wrapper row still be
            // the last one in the list.
            foreach (Prepared row in rows.AsEnumerable().Reverse()) {
                if (row.NameAttempted) {
                    RollbackStep(() => {
                        // The name is removed only if it still maps to this row's ID and that ID
                        // entry still holds this row's object. Otherwise this row does not own it
                        // and it is left alone.
                        if (!Has(row.ByName, row.Definition.Name) ||
                            (uint)Call(row.ByName, "get_Item", row.Definition.Name)! !=
                                row.Definition.PersistentId) {
                            return;
                        }
                        if (!OwnsId(row)) {
                            return;
                        }
                        // A name write that threw but still left a matching entry cannot be
                        // attributed with certainty, so it is reported as a failure instead of
                        // removed.
                        if (!row.NameAdded) {
                            throw new InvalidOperationException("Uncertain native name publication: " +
                                                                row.Definition.Name);
                        }
                        Call(row.ByName, "Remove", row.Definition.Name);
                        // Reads the dictionary again to confirm that the name is gone.
                        if (Has(row.ByName, row.Definition.Name) &&
                            (uint)Call(row.ByName, "get_Item", row.Definition.Name)! ==
                                row.Definition.PersistentId) {
                            throw new InvalidOperationException("Rollback left native name: " +
                                                                row.Definition.Name);
                        }
                    });
                }
                if (row.IdAttempted) {
                    RollbackStep(() => {
                        // The ID entry is removed only while it holds this row's object, and it
                        // must be gone afterwards.
                        if (OwnsId(row)) {
                            Call(row.ById, "Remove", row.Definition.PersistentId);
                        }
                        if (OwnsId(row)) {
                            throw new InvalidOperationException("Rollback left native ID: " +
                                                                row.Definition.Name);
                        }
                    });
                }
                if (row.BlockAttempted) {
                    RollbackStep(() => {
                        // Finds this row's object in the wrapper list with SameObject; if it is
                        // absent, the Add never took effect and nothing is removed.
                        int index = -1;
                        int count = (int)Get(row.Blocks, "Count")!;
                        for (int i = 0; i < count; i++) {
                            if (SameObject(Call(row.Blocks, "get_Item", i), row.Value)) {
                                index = i;
                                break;
                            }
                        }
                        if (index < 0) {
                            return;
                        }
                        // Only the last entry may be removed, because removing from the middle
                        // would shift later rows away from their stored Index. Example: with this
                        // row at 12 and another row appended at 13, this step fails instead of
                        // removing.
                        if (index != count - 1) {
                            throw new InvalidOperationException("Rollback would shift another native row: " +
                                                                row.Definition.Name);
                        }
                        Call(row.Blocks, "Remove", row.Value);
                        // A full scan after Remove catches a second copy of the same object.
                        for (int i = 0; i < (int)Get(row.Blocks, "Count")!; i++) {
                            if (SameObject(Call(row.Blocks, "get_Item", i), row.Value)) {
                                throw new InvalidOperationException("Rollback left native wrapper row: " +
                                                                    row.Definition.Name);
                            }
                        }
                    });
                }
            }
            // A second, forward pass verifies the tables directly, whatever the removal steps
            // reported.
            foreach (Prepared row in rows) {
                if (row.IdAttempted) {
                    RollbackStep(() => {
                        // Only certain ownership failures may ignore an ID.
                        if (OwnsId(row) ||
                            (row.ReadbackFailed && Has(row.ById, row.Definition.PersistentId))) {
                            throw new InvalidOperationException(
                                "Rollback left an owned or unreadable native ID: " +
                                row.Definition.Name);
                        }
                    });
                }
                if (row.NameAttempted) {
                    RollbackStep(() => {
                        // Ignore another owner's name; keep uncertain state as failure.
                        if (Has(row.ByName, row.Definition.Name) &&
                            (uint)Call(row.ByName, "get_Item", row.Definition.Name)! ==
                                row.Definition.PersistentId &&
                            (!Has(row.ById, row.Definition.PersistentId) || OwnsId(row))) {
                            throw new InvalidOperationException("Rollback left an uncertain native name: " +
                                                                row.Definition.Name);
                        }
                    });
                }
                if (row.BlockAttempted) {
                    RollbackStep(() => {
                        int count = (int)Get(row.Blocks, "Count")!;
                        for (int i = 0; i < count; i++) {
                            object? current = Call(row.Blocks, "get_Item", i);
                            // Any wrapper entry that is still this object fails; after a readback
                            // failure, any entry carrying the same persistentID fails as well.
                            if (SameObject(current, row.Value) ||
                                (row.ReadbackFailed &&
                                 (uint)Get(current, "persistentID") == row.Definition.PersistentId)) {
                                throw new InvalidOperationException(
                                    "Rollback left an owned or unreadable native wrapper row: " +
                                    row.Definition.Name);
                            }
                        }
                    });
                }
            }
            // If any undo step failed, native state is recorded as unknown and the combined
            // exception blocks further batches. After a complete undo, the original failure
            // propagates unchanged.
            if (rollbackFailures.Count != 0) {
                LastRollbackFailure = new AggregateException(
                    new[] { firstFailure }.Concat(rollbackFailures));
                throw new NativeDataBlockRollbackException(LastRollbackFailure);
            }
            throw;
        }
    }

    /// <summary>
    /// For text blocks only, writes the newly published text, in the service's current language,
    /// into the localization service's cache under its persistentID. Other block types, a missing
    /// service or a default language do nothing.
    /// </summary>
    static void Published(object block) {
        if (block is not GameData.TextDataBlock text) {
            return;
        }
        Localization.GameDataTextLocalizationService? service =
            Localization.Text.TextLocalizationService?.TryCast<Localization.GameDataTextLocalizationService>();
        if (service == null || service.CurrentLanguage == default) {
            return;
        }
        service.m_texts[text.persistentID] = text.GetText(service.CurrentLanguage, false);
    }

    /// <summary>
    /// Calls ContainsKey by reflection, so it works on whatever dictionary type the table exposes.
    /// </summary>
    static bool Has(object? map, object key) => (bool)Call(map!, "ContainsKey", key)!;

    /// <summary>
    /// True when the row's ID is present in the captured ID dictionary and its entry matches the
    /// row's own block under SameObject.
    /// </summary>
    static bool OwnsId(Prepared row) => Has(row.ById, row.Definition.PersistentId) &&
        SameObject(Call(row.ById, "get_Item", row.Definition.PersistentId), row.Value);

    /// <summary>
    /// Recursively checks a JSON value against a CLR type. Without compare it checks shape only;
    /// with compare it also requires actual, the value read from the native object, to equal what
    /// the JSON asks for. path names the location in errors, such as Foo.items[2].name. Scalar
    /// types reach the shared ok/expected check at the end, while the other branches return early.
    /// </summary>
    static void Validate(JsonElement value, Type type, string path,
                         object? actual = null, bool compare = false) {
        void Mismatch() => throw new InvalidOperationException("Native field value changed: " + path);
        // A nullable type accepts JSON null only when actual is also null; any other JSON value is
        // checked as the underlying type.
        if (Nullable.GetUnderlyingType(type) is Type nullable) {
            if (value.ValueKind == JsonValueKind.Null) {
                if (compare && actual != null) {
                    Mismatch();
                }
                return;
            }
            type = nullable;
        }
        // Localized text is accepted as a numeric ID compared with Id, or as a string compared
        // with UntranslatedText; any other JSON kind is rejected, even without compare.
        if (type.FullName == "Localization.LocalizedText") {
            if (value.ValueKind == JsonValueKind.Number && value.TryGetUInt32(out uint id)) {
                if (compare && (actual == null || !Equals(Get(actual, "Id"), id))) {
                    Mismatch();
                }
            } else if (value.ValueKind == JsonValueKind.String) {
                if (compare && (actual == null || !Equals(Get(actual, "UntranslatedText"),
                                                           value.GetString()))) {
                    Mismatch();
                }
            } else {
                throw new InvalidOperationException("Invalid native localized text: " + path);
            }
            return;
        }
        bool ok;
        object? expected;
        if (type == typeof(string)) {
            // Strings also accept JSON null, which expects a null value.
            ok = value.ValueKind is JsonValueKind.String or JsonValueKind.Null;
            expected = ok ? value.GetString() : null;
        } else if (type == typeof(bool)) {
            ok = value.ValueKind is JsonValueKind.True or JsonValueKind.False;
            expected = ok && value.GetBoolean();
        } else if (type.IsEnum) {
            // Enum names must match exactly, including case. Numbers are checked as the underlying
            // integer type with actual converted to it, so 2 for an int-backed enum is compared
            // with the enum's int value.
            if (value.ValueKind == JsonValueKind.String) {
                string name = value.GetString()!;
                if (!Enum.GetNames(type).Contains(name, StringComparer.Ordinal)) {
                    throw new InvalidOperationException("Invalid native enum name: " + path);
                }
                expected = Enum.Parse(type, name);
                if (compare && !Equals(expected, actual)) {
                    Mismatch();
                }
            } else {
                Type underlying = Enum.GetUnderlyingType(type);
                Validate(value, underlying, path,
                         compare && actual != null ? Convert.ChangeType(actual, underlying,
                                                                        CultureInfo.InvariantCulture) : actual,
                         compare);
            }
            return;
        } else if (type == typeof(byte)) {
            // The integer TryGet methods fail for out-of-range or fractional numbers, so 300 for a
            // byte or 1.5 for an int is reported as an invalid field type.
            ok = value.TryGetByte(out byte v);
            expected = v;
        } else if (type == typeof(sbyte)) {
            ok = value.TryGetSByte(out sbyte v);
            expected = v;
        } else if (type == typeof(short)) {
            ok = value.TryGetInt16(out short v);
            expected = v;
        } else if (type == typeof(ushort)) {
            ok = value.TryGetUInt16(out ushort v);
            expected = v;
        } else if (type == typeof(int)) {
            ok = value.TryGetInt32(out int v);
            expected = v;
        } else if (type == typeof(uint)) {
            ok = value.TryGetUInt32(out uint v);
            expected = v;
        } else if (type == typeof(long)) {
            ok = value.TryGetInt64(out long v);
            expected = v;
        } else if (type == typeof(ulong)) {
            ok = value.TryGetUInt64(out ulong v);
            expected = v;
        } else if (type == typeof(float)) {
            // NaN and infinities are rejected for float and double fields.
            ok = value.TryGetSingle(out float v) && float.IsFinite(v);
            expected = v;
        } else if (type == typeof(double)) {
            ok = value.TryGetDouble(out double v) && double.IsFinite(v);
            expected = v;
        } else if (ListElementType(type) is Type element) {
            if (value.ValueKind != JsonValueKind.Array) {
                throw new InvalidOperationException("Expected native list: " + path);
            }
            PropertyInfo? indexer = type.IsArray ? null : type.GetProperty("Item",
                                                                        BindingFlags.Instance | BindingFlags.Public,
                                                                        null, element, [typeof(int)], null);
            if (compare &&
                ((actual == null ||
                  (int?)(type.IsArray ? ((Array)actual).Length :
                   Get(actual, type.GetProperty("Count", BindingFlags.Instance | BindingFlags.Public) is null
                       ? "Length" : "Count")) != value.GetArrayLength()))) {
                Mismatch();
            }
            int i = 0;
            foreach (JsonElement entry in value.EnumerateArray()) {
                object? child = compare ? type.IsArray ? ((Array)actual!).GetValue(i)
                                                       : indexer!.GetValue(actual, [i]) : null;
                Validate(entry, element, path + "[" + i++ + "]", child, compare);
            }
            return;
        } else {
            // Any other type is treated as an object. Keys must be unique, since JsonDocument
            // keeps duplicate keys. Each key must name a public readable and writable non-indexed
            // property or a non-readonly public field; members not named in the JSON are not
            // checked.
            if (value.ValueKind != JsonValueKind.Object) {
                throw new InvalidOperationException("Expected native object: " + path);
            }
            if (compare && actual == null) {
                Mismatch();
            }
            HashSet<string> names = new(StringComparer.Ordinal);
            foreach (JsonProperty property in value.EnumerateObject()) {
                if (!names.Add(property.Name)) {
                    throw new InvalidOperationException("Duplicate native field: " + path + "." + property.Name);
                }
                PropertyInfo? p = type.GetProperty(property.Name, BindingFlags.Public | BindingFlags.Instance);
                FieldInfo? f = type.GetField(property.Name, BindingFlags.Public | BindingFlags.Instance);
                // When both exist, a property wins over a field of the same name, provided it is
                // readable, writable and not an indexer.
                Type? fieldType = p is { CanRead: true, CanWrite: true, GetIndexParameters.Length: 0 } ? p.PropertyType :
                    f is { IsInitOnly: false } ? f.FieldType : null;
                if (fieldType == null) {
                    throw new InvalidOperationException("Unknown or unwritable native field: " + path + "." + property.Name);
                }
                object? expectedChild = compare ? p is not null ? p.GetValue(actual) : f!.GetValue(actual) : null;
                Validate(property.Value, fieldType, path + "." + property.Name, expectedChild, compare);
            }
            return;
        }
        // Only the scalar branches reach this point.
        if (!ok) {
            throw new InvalidOperationException("Invalid native field type: " + path + " (" + type.Name + ")");
        }
        if (compare && !Equals(expected, actual)) {
            Mismatch();
        }
    }

    /// <summary>
    /// Returns the element type for arrays and for types that are, or derive from, the managed
    /// List&lt;T&gt;, the interop List&lt;T&gt; or Il2CppArrayBase&lt;T&gt;. A null result makes
    /// Validate treat the type as an object.
    /// </summary>
    static Type? ListElementType(Type type) {
        if (type.IsArray) {
            return type.GetElementType();
        }
        for (Type? current = type; current != null; current = current.BaseType) {
            if (current.IsGenericType && current.GetGenericTypeDefinition().FullName is
                "System.Collections.Generic.List`1" or "Il2CppSystem.Collections.Generic.List`1" or
                "Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase`1") {
                return current.GetGenericArguments()[0];
            }
        }
        return null;
    }

    /// <summary>
    /// Builds and caches compiled delegates for a table type's static GetBlock(uint) and for
    /// reading persistentID from a boxed block. A missing member, an instance GetBlock or a
    /// non-uint persistentID throws, and nothing is cached in that case.
    /// </summary>
    static NativeBlockReader BlockReader(Type type) {
        if (BlockReaders.TryGetValue(type, out NativeBlockReader reader)) {
            return reader;
        }
        MethodInfo getter = type.GetMethod("GetBlock", Members, null, [typeof(uint)], null)
            ?? throw new MissingMethodException(type.FullName, "GetBlock(uint)");
        if (!getter.IsStatic) {
            throw new MissingMethodException(type.FullName, "static GetBlock(uint)");
        }
        PropertyInfo? prop = type.GetProperty("persistentID", Members);
        FieldInfo? field = type.GetField("persistentID", Members);
        if (prop == null && field == null) {
            throw new MissingMemberException(type.FullName, "persistentID");
        }
        ParameterExpression id = Expression.Parameter(typeof(uint), "id");
        ParameterExpression input = Expression.Parameter(typeof(object), "value");
        UnaryExpression castedInput = Expression.Convert(input, type);
        MemberExpression member = prop is null ? Expression.Field(castedInput, field!) :
            Expression.Property(castedInput, prop);
        if (member.Type != typeof(uint)) {
            throw new InvalidOperationException("Native persistentID is not UInt32: " + type.FullName);
        }
        // The getter delegate boxes GetBlock's result to object, and the ID reader casts its input
        // to the table type before reading the member.
        reader = new NativeBlockReader(
            Expression.Lambda<Func<uint, object>>(Expression.Convert(Expression.Call(getter, id),
                                                                     typeof(object)), id).Compile(),
            Expression.Lambda<Func<object, uint>>(Expression.Convert(member, typeof(uint)),
                                                  input).Compile());
        BlockReaders.Add(type, reader);
        return reader;
    }

    /// <summary>
    /// Same as FindNativeType, but throws when no loaded assembly defines the name.
    /// </summary>
    static Type NativeType(string name) => FindNativeType(name) ??
        throw new InvalidOperationException("Native type unavailable: " + name);

    /// <summary>
    /// Searches every assembly loaded in the app domain for the full type name and returns the
    /// first match.
    /// </summary>
    static Type? FindNativeType(string name) {
        if (NativeTypes.TryGetValue(name, out Type? cached)) {
            return cached;
        }
        // Do not cache absence; it may appear later.
        Type? type = AppDomain.CurrentDomain.GetAssemblies()
            .Select(assembly => assembly.GetType(name, false)).FirstOrDefault(type => type != null);
        if (type != null) {
            NativeTypes.Add(name, type);
        }
        return type;
    }

    /// <summary>
    /// Reads a property or field by name. A Type target reads a static member and any other target
    /// an instance member; properties take precedence, and an unknown name throws
    /// MissingMemberException.
    /// </summary>
    static object? Get(object target, string name) {
        Type type = target as Type ?? target.GetType();
        object? instance = target is Type ? null : target;
        PropertyInfo? property = type.GetProperty(name, Members);
        return property != null ? property.GetValue(instance) :
            (type.GetField(name, Members) ?? throw new MissingMemberException(type.FullName, name)).GetValue(instance);
    }

    /// <summary>
    /// Writes an instance property or field, trying the property first; an unknown name throws
    /// MissingMemberException.
    /// </summary>
    static void Set(object target, string name, object? value) {
        Type type = target.GetType();
        PropertyInfo? property = type.GetProperty(name, Members);
        if (property != null) {
            property.SetValue(target, value);
            return;
        }
        (type.GetField(name, Members) ?? throw new MissingMemberException(type.FullName, name))
            .SetValue(target, value);
    }

    /// <summary>
    /// Invokes the one method with this name and argument count whose parameters accept the given
    /// arguments, where a null argument matches any parameter. No match or several matches throw
    /// from Single, and a Type target calls a static method.
    /// </summary>
    static object? Call(object target, string name, params object?[] args) => (target as Type ?? target.GetType()).GetMethods(Members).Single(candidate => candidate.Name == name && !candidate.IsGenericMethodDefinition && candidate.GetParameters().Length == args.Length && candidate.GetParameters().Select((parameter, index) => args[index] == null || parameter.ParameterType.IsInstanceOfType(args[index])).All(match => match)).Invoke(target is Type ? null : target, args);

    /// <summary>
    /// Calls the native generic Deserialize for the table type with the game's
    /// JSONSettings_GameData. The closed method is resolved once per type, and a null result
    /// throws.
    /// </summary>
    static object Deserialize(Type type, string json) {
        Type serializer = NativeType("CellJSON");
        if (!Deserializers.TryGetValue(type, out MethodInfo? method)) {
            Deserializers.Add(type, method = serializer.GetMethods(Members)
                .Single(candidate => candidate.Name == "Deserialize" && candidate.IsGenericMethodDefinition).MakeGenericMethod(type));
        }
        if (method.Invoke(null, [json, Get(serializer, "JSONSettings_GameData")]) is not object value) {
            throw new InvalidOperationException("Native block deserialization returned null.");
        }
        return value;
    }

    /// <summary>
    /// Turns a block into compact JSON through the two-parameter SerializeNoFormatting overload,
    /// using the same game settings.
    /// </summary>
    internal static string Serialize(object block) {
        Type serializer = NativeType("CellJSON");
        _serializer ??= serializer.GetMethods(Members).Single(candidate => candidate.Name ==
            "SerializeNoFormatting" && !candidate.IsGenericMethodDefinition && candidate.GetParameters().Length == 2);
        return _serializer.Invoke(null, [block, Get(serializer, "JSONSettings_GameData")]) as string ??
            throw new InvalidOperationException("Native block serialization returned null.");
    }

    /// <summary>
    /// Removes known mutable runtime state from a block's JSON; other block types pass through unchanged.
    /// </summary>
    internal static string WithoutRuntimeState(string blockType, string json) {
        if (!RuntimeState.TryGetValue(blockType, out HashSet<string>? names)) {
            return json;
        }
        // Example for MusicStateDataBlock: {"name":"a","Active":true,"list":[{"nextTrigger":1}]}
        // becomes {"name":"a","list":[{}]}. A JSON null parses to no node, so the input is
        // returned as given.
        JsonNode? node = JsonNode.Parse(json);
        Strip(node, names);
        return node?.ToJsonString() ?? json;
    }

    /// <summary>
    /// Removes the listed keys at every depth, descending into nested objects and arrays.
    /// </summary>
    static void Strip(JsonNode? node, HashSet<string> names) {
        if (node is JsonObject item) {
            // Keys are copied to a list first, because a JsonObject cannot be modified while it is
            // being enumerated.
            foreach (string name in item.Select(pair => pair.Key).Where(names.Contains).ToList()) {
                item.Remove(name);
            }
            foreach (KeyValuePair<string, JsonNode?> pair in item) {
                Strip(pair.Value, names);
            }
            return;
        }
        if (node is JsonArray items) {
            foreach (JsonNode? value in items) {
                Strip(value, names);
            }
        }
    }

    /// <summary>
    /// Walks the base types for Il2CppObjectBase, matched by full name, and returns its Pointer.
    /// Objects outside that hierarchy, or a Pointer that is not an nint, give zero.
    /// </summary>
    internal static nint NativePointer(object value) {
        for (Type? type = value.GetType(); type != null; type = type.BaseType) {
            if (type.FullName == "Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase") {
                return type.GetProperty("Pointer", BindingFlags.Public | BindingFlags.Instance)
                    ?.GetValue(value) is nint pointer
                    ? pointer : IntPtr.Zero;
            }
        }
        return IntPtr.Zero;
    }

    /// <summary>Keeps one row's readable native publication together while checking a batch.</summary>
    sealed class Prepared {
        internal Type Table;
        internal NativeDataBlockRegistration Definition;
        internal object Value;
        /// <summary>
        /// Holds the cloned supplied JSON, kept only for strict rows so readbacks can be compared
        /// field by field.
        /// </summary>
        internal JsonElement? Supplied;
        /// <summary>
        /// Holds the wrapper list and the two dictionaries as captured while writing; rollback and
        /// its checks operate on these instances.
        /// </summary>
        internal object? Blocks, ById, ByName;
        /// <summary>
        /// Attempted flags are set just before each native Add, NameAdded after the name Add
        /// returns, and ReadbackFailed when this row's readback threw.
        /// </summary>
        internal bool BlockAttempted, IdAttempted, NameAttempted, NameAdded, ReadbackFailed;

        internal Prepared(Type table, NativeDataBlockRegistration definition, object value,
                          JsonElement? supplied) {
            Table = table;
            Definition = definition;
            Value = value;
            Supplied = supplied;
        }
    }

    /// <summary>Immutable getter and persistentID reader, validated once for a native table.</summary>
    sealed record NativeBlockReader(Func<uint, object> Get, Func<object, uint> PersistentId);
}
