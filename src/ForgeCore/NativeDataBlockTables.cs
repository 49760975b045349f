/*
 * Moves data blocks into and out of the game's native tables through reflection, keeping a shared
 * ownership ledger in step with them. Callers stage adds, replacements and removals on a
 * Transaction. Commit checks every step against the ledger and the live tables, writes each step
 * to the wrapper list and the ID and name maps, reads every row back, and only then records
 * ownership and refreshes localized text. A failed write or readback is undone in reverse order
 * and followed by an ownership audit, which throws if the tables still disagree. Resolved types,
 * methods, compiled block readers and deserializers are cached in static dictionaries that every
 * call shares.
 */
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ForgeCore;

/// <summary>Native appends as transactions: classify names and IDs, move, read back, and commit the audited ledger.</summary>
public static partial class NativeDataBlockTables
{
    /// <summary>
    /// Caches resolved native types by full name. Only hits are stored, so a type whose assembly
    /// loads later is still found on a later lookup.
    /// </summary>
    private static readonly Dictionary<string, Type> NativeTypes = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds one closed CellJSON.Deserialize&lt;T&gt; per table type, built by Deserialize on first
    /// use.
    /// </summary>
    private static readonly Dictionary<Type, MethodInfo> Deserializers = [];
    /// <summary>
    /// Holds compiled GetBlock and persistentID delegates per table type, filled by BlockReader.
    /// </summary>
    private static readonly Dictionary<Type, NativeBlockReader> BlockReaders = [];
    /// <summary>
    /// Holds methods resolved by Call, keyed by target type, method name and the comma-joined
    /// runtime type names of the arguments, with "null" for a null argument. The same name called
    /// with differently typed arguments resolves and caches separately.
    /// </summary>
    private static readonly Dictionary<(Type Type, string Name, string Arguments), MethodInfo> Methods = [];

    /// <summary>
    /// NonPublic reaches private game members such as m_loadedPrefabsPerItemMode. FlattenHierarchy
    /// also finds public and protected static members declared on a base type of the table.
    /// </summary>
    private const BindingFlags Members = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy;
    private const BindingFlags Fields = BindingFlags.Public | BindingFlags.Instance;
    /// <summary>
    /// The Pointer property of the Il2Cpp object base, resolved once by ObjectKey.
    /// </summary>
    private static PropertyInfo? _pointer;
    /// <summary>
    /// The two-parameter, non-generic SerializeNoFormatting overload, resolved once by Serialize.
    /// </summary>
    private static MethodInfo? _serializer;

    /// <summary>Fields of a block that the game changes while it runs, by table, left out of a block's hash.</summary>
    private static readonly Dictionary<string, HashSet<string>> RuntimeState = new(StringComparer.Ordinal)
    {
        ["MusicStateDataBlock"] = new(StringComparer.OrdinalIgnoreCase)
        {
            "active", "nextTrigger", "timeIsClockRelative"
        }
    };

    /// <summary>
    /// Get calls the table's static GetBlock(uint) and boxes the result. PersistentId casts an
    /// untyped block to the table type and reads its persistentID.
    /// </summary>
    private sealed record NativeBlockReader(Func<uint, object?> Get, Func<object, uint> PersistentId);

    /// <summary>Published engine rows must still match the definitions Forge vets.</summary>
    public static void RequireSourceLinks(string type, uint sourceId, IReadOnlyDictionary<string, uint> expected)
    {
        // RequireBlock has already checked that the row exists and carries sourceId.
        var native = RequireBlock(type, sourceId);
        // Each expected field must read back as a boxed uint equal to the expected value. A field
        // of another type fails the same way as a wrong number, and the first mismatch throws.
        foreach (var (field, value) in expected)
            if (Get(native, field) is not uint actual || actual != value)
                throw new InvalidOperationException($"Native source link differs: {type}/{sourceId}.{field}");
    }

    /// <summary>
    /// The ledger keys tables by their full type name, so "Item" is looked up as "ItemDataBlock".
    /// Any owner counts, not only a particular mod.
    /// </summary>
    public static bool IsPublished(string type, uint id) => DataBlockLedger.Shared.OwnerOf(type + "DataBlock", id) != null;

    /// <summary>Rows the ledger holds, sorted by table and then by source.</summary>
    public static IReadOnlyList<(string Owner, string Table, uint SourceId)> OwnedRows() =>
        [.. DataBlockLedger.Shared.Rows
            .Select(row => (Owner: row.Item2.Mod, Table: Label(row.Item2.Table), row.Item1))
            .OrderBy(row => row.Table, StringComparer.Ordinal)
            .ThenBy(row => row.Item3)];


    /// <summary>Whether this mod owns this row now (by identity, not only by bookkeeping).</summary>
    public static bool Holds(string owner, string type, uint id)
    {
        // Requires the native type to be loaded; otherwise NativeType throws rather than returning
        // false.
        var table = NativeType("GameData." + type + "DataBlock");
        // A ledger entry alone is not enough. The live ID map must still hold the id and resolve
        // it to the same native object the ledger recorded, so a row replaced in the table since
        // publishing reports false.
        return DataBlockLedger.Shared.TryGet(table, id, out var owned)
               && owned.Mod == owner
               && Has(Get(table, "s_blockByID")!, id)
               && SameObject(Call(Get(table, "s_blockByID")!, "get_Item", id)!, owned.Value);
    }

    public static object RequireBlock(string type, uint id)
    {
        // The compiled reader avoids per-call reflection. The persistentID check rejects a
        // GetBlock result that exists but belongs to another id.
        var reader = BlockReader(NativeType("GameData." + type + "DataBlock"));
        var block = reader.Get(id);
        if (block == null || reader.PersistentId(block) != id) throw new InvalidOperationException($"Missing native block {type}/{id}");
        return block;
    }

    public static void Register(IReadOnlyList<NativeDataBlockRegistration> definitions, bool strictFields = false, string owner = "Forge content")
    {
        ArgumentNullException.ThrowIfNull(definitions);
        // All definitions go into one transaction, so either every definition is committed or none
        // is. A staging error throws before Commit and leaves the tables untouched, and a commit
        // failure is rolled back. Release follows at once because this entry point offers no
        // Revert.
        var transaction = new Transaction(owner);
        foreach (var definition in definitions) transaction.Add(definition, strictFields);
        transaction.Commit();
        transaction.Release();
    }


    /// <summary>
    /// Adds ready-made native blocks for an owner and returns how many were committed. Each block
    /// is classified before anything is written, so a Conflict throws before any block in the list
    /// has been applied. Any verdict other than Free or Conflict skips the block silently.
    /// </summary>
    internal static int Add(string owner, IReadOnlyList<object> blocks)
    {
        ArgumentNullException.ThrowIfNull(blocks);
        var transaction = new Transaction(owner);
        var added = 0;
        foreach (var block in blocks)
        {
            var (table, id, name) = Identity(block);
            var result = Classify(table, owner, id, name, out var reason);
            if (result == DataBlockResult.Conflict) throw new NativeDataBlockConflictException(reason);
            if (result != DataBlockResult.Free) continue;
            transaction.Add(block);
            added++;
        }
        // With nothing staged, the method returns without committing, so the ledger and tables
        // stay untouched and the open transaction is simply dropped.
        if (added == 0) return 0;
        transaction.Commit();
        transaction.Release();
        return added;
    }

    /// <summary>
    /// The table is the block's runtime type, and persistentID must be a uint. A null name becomes
    /// an empty string, which Stage later rejects.
    /// </summary>
    private static (Type Table, uint Id, string Name) Identity(object block)
    {
        ArgumentNullException.ThrowIfNull(block);
        return (block.GetType(), (uint)Get(block, "persistentID")!, (string)Get(block, "name")! ?? "");
    }

    /// <summary>
    /// Strips a trailing DataBlock for messages and listings, so ItemDataBlock becomes Item, while
    /// a type without the suffix keeps its full name.
    /// </summary>
    private static string Label(Type table) => table.Name.EndsWith("DataBlock", StringComparison.Ordinal) ? table.Name[..^"DataBlock".Length] : table.Name;

    /// <summary>
    /// Decides whether a row with this id and name can be added for owner. The ledger rules on the
    /// id first, given the name of any row already loaded at that id. The name must then be free in
    /// the native name map, unless the released predicate reports that an earlier step of the same
    /// commit frees it. Last, item ids must not have a loaded prefab in any item mode.
    /// </summary>
    internal static DataBlockResult Classify(Type table, string owner, uint id, string name, out string reason, Func<string, bool>? released = null)
    {
        reason = "";
        var byID = Get(table, "s_blockByID")!;
        var byName = Get(table, "s_blockIDByName")!;
        // Null means no row sits at the id. An existing row with a null name reports an empty
        // string instead.
        var loaded = Has(byID, id) ? (string?)Get(Call(byID, "get_Item", id)!, "name") ?? "" : null;
        var verdict = DataBlockLedger.Shared.Decide(table.Name, id, owner, name, loaded);
        if (verdict != DataBlockResult.Free)
        {
            var by = DataBlockLedger.Shared.OwnerOf(table.Name, id);
            // The reason names both the requested block and the loaded one, plus the mod that
            // added the id when the ledger has an owner for it.
            reason = $"Native ID collision: {name} and loaded:{Label(table)}/{loaded} / {id}" + (by == null ? "" : $" (added by {by})");
            return verdict;
        }
        if (Has(byName, name) && !(released?.Invoke(name) ?? false))
        {
            reason = $"Native name collision: {name} / {Call(byName, "get_Item", name)}";
            return DataBlockResult.Conflict;
        }
        // An id this owner already holds in the ledger is never refused for a loaded prefab.
        if (DataBlockLedger.Shared.OwnerOf(table.Name, id) != owner && PrefabCollision(table, id) is { } mode)
        {
            reason = $"Native item prefab collision: {name} / {id} in mode {mode}";
            return DataBlockResult.Conflict;
        }
        return DataBlockResult.Free;
    }

    /// <summary>
    /// Returns the index of the first item mode whose loaded-prefab map contains the id, or null.
    /// Only ItemDataBlock is checked, and only when an ItemSpawnManager type is loaded and has the
    /// member. For example, if modes 0 and 1 lack the id and mode 2 holds it, the result is 2 and
    /// Classify reports a collision in mode 2.
    /// </summary>
    private static int? PrefabCollision(Type table, uint id)
    {
        if (table.Name != "ItemDataBlock" || FindNativeType("ItemSpawnManager") is not { } manager) return null;
        // The member may be a property or a field. Reading it through the Type asks for its static
        // value.
        var field = manager.GetProperty("m_loadedPrefabsPerItemMode", Members) ?? (MemberInfo?)manager.GetField("m_loadedPrefabsPerItemMode", Members);
        var modes = field == null ? null : Get(manager, "m_loadedPrefabsPerItemMode");
        if (modes == null) return null;
        // The per-mode container may be a managed array, or a native collection read through
        // Length and get_Item.
        var count = modes is Array array ? array.Length : (int)Get(modes, "Length")!;
        for (var i = 0; i < count; i++)
            if ((modes is Array values ? values.GetValue(i) : Call(modes, "get_Item", i)) is { } mode && Has(mode, id)) return i;
        return null;
    }

    /// <summary>A language text becomes active when its natives do, so a mid-session add is not blank until restart.</summary>
    private static void Published(object block)
    {
        // Stores the text for the service's current language in the live text cache under its
        // persistentID, overwriting any earlier entry. Nothing happens when no usable service is
        // found.
        if (block is GameData.TextDataBlock text && CurrentService() is { } service)
            service.m_texts[text.persistentID] = text.GetText(service.CurrentLanguage, false);
    }

    /// <summary>And a removed one is dropped from the active language's texts.</summary>
    private static void Withdrawn(object block)
    {
        // Drops the cached text by persistentID, and does nothing without a usable service.
        if (block is GameData.TextDataBlock text && CurrentService() is { } service)
            service.m_texts.Remove(text.persistentID);
    }

    /// <summary>
    /// ContainsKey and Count go through Call and Get because the maps are native collections
    /// reached only by reflection.
    /// </summary>
    private static bool Has(object map, object key) => (bool)Call(map, "ContainsKey", key)!;
    private static int Count(object container) => (int)Get(container, "Count")!;

    /// <summary>Wrapper entries are equal only when Il2Cpp points at the same native block.</summary>
    private static object? ObjectKey(object value)
    {
        // For an Il2Cpp wrapper the key is its native pointer, so two wrapper objects over one
        // block collapse to one entry in a HashSet. Any other value is its own key and uses its
        // own equality.
        for (var type = value.GetType(); type != null; type = type.BaseType)
            if (type.FullName == "Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase")
                return (_pointer ??= type.GetProperty("Pointer", BindingFlags.Public | BindingFlags.Instance))!.GetValue(value);
        return value;
    }

    /// <summary>
    /// Two wrappers of one native block are the same object; anything else, a non-Il2Cpp value
    /// included, is the same only by reference.
    /// </summary>
    private static bool SameObject(object? left, object? right)
    {
        if (ReferenceEquals(left, right)) return true;
        if (left == null || right == null) return false;
        // A null or non-Il2Cpp value has pointer zero, and zero never matches, so two distinct
        // managed objects compare unequal even if Equals would call them equal.
        var pointer = NativePointer(left);
        return pointer != IntPtr.Zero && pointer == NativePointer(right);
    }

    /// <summary>
    /// Walks base types to the Il2Cpp object base and reads its Pointer. Any other value, or a
    /// pointer that does not read as nint, yields zero.
    /// </summary>
    internal static nint NativePointer(object value)
    {
        for (var type = value.GetType(); type != null; type = type.BaseType)
            if (type.FullName == "Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase")
                return type.GetProperty("Pointer", BindingFlags.Public | BindingFlags.Instance)?.GetValue(value) is nint pointer
                    ? pointer : IntPtr.Zero;
        return IntPtr.Zero;
    }

    /// <summary>A block as the game's own serializer writes it.</summary>
    internal static string Serialize(object block)
    {
        // Serializes through the game's own CellJSON with its GameData settings. A null result
        // throws instead of returning an empty string.
        var serializer = NativeType("CellJSON");
        // Single throws if the type has zero, or more than one, non-generic two-parameter
        // SerializeNoFormatting method.
        _serializer ??= serializer.GetMethods(Members).Single(candidate => candidate.Name ==
            "SerializeNoFormatting" && !candidate.IsGenericMethodDefinition && candidate.GetParameters().Length == 2);
        return _serializer.Invoke(null, [block, Get(serializer, "JSONSettings_GameData")]) as string ??
            throw new InvalidOperationException("Native block serialization returned null.");
    }

    /// <summary>
    /// Removes known mutable runtime state from a block's JSON; other block types pass through unchanged.
    /// </summary>
    internal static string WithoutRuntimeState(string blockType, string json)
    {
        // blockType is the full table name, as in RuntimeState. Listed types are parsed and
        // re-serialized, so their formatting may change; unlisted types return the exact input,
        // and so does a JSON null literal.
        if (!RuntimeState.TryGetValue(blockType, out var names)) return json;
        var node = JsonNode.Parse(json);
        Strip(node, names);
        return node?.ToJsonString() ?? json;
    }

    private static void Strip(JsonNode? node, HashSet<string> names)
    {
        if (node is JsonObject item)
        {
            // Keys are collected into a list first because removing from a JsonObject while
            // enumerating it throws. The set ignores case, so Active and active are both removed,
            // and recursion removes them at every depth, including inside arrays.
            foreach (var name in item.Select(pair => pair.Key).Where(names.Contains).ToList()) item.Remove(name);
            foreach (var pair in item) Strip(pair.Value, names);
            return;
        }
        if (node is JsonArray items)
            foreach (var value in items) Strip(value, names);
    }

    /// <summary>
    /// Checks a JSON value against a native CLR type. With compare false, it checks only shape and
    /// range: numbers fit their type, floats are finite, enum names exist, and object keys name
    /// writable public members. With compare true, actual (a value read from a live block) must
    /// also equal what the JSON says, and the first difference throws with its dotted path.
    /// </summary>
    private static void Validate(JsonElement value, Type type, string path, object? actual = null, bool compare = false)
    {
        void Mismatch() => throw new InvalidOperationException($"Native field value changed: {path}");
        var nullable = Nullable.GetUnderlyingType(type);
        if (nullable != null)
        {
            // A null JSON value for a nullable type is accepted. When comparing, the live value
            // must also be null.
            if (value.ValueKind == JsonValueKind.Null) { if (compare && actual != null) Mismatch(); return; }
            type = nullable;
        }
        if (type.FullName == "Localization.LocalizedText")
        {
            // A localized text is given either as a uint text id, compared against Id, or as a
            // string, compared against UntranslatedText. Any other JSON kind is rejected even when
            // not comparing.
            if (value.ValueKind == JsonValueKind.Number && value.TryGetUInt32(out var id)) { if (compare && (actual == null || !Equals(Get(actual, "Id"), id))) Mismatch(); }
            else if (value.ValueKind == JsonValueKind.String) { if (compare && (actual == null || !Equals(Get(actual, "UntranslatedText"), value.GetString()))) Mismatch(); }
            else throw new InvalidOperationException($"Invalid native localized text: {path}");
            return;
        }
        // Each scalar branch below sets parsed when the JSON fits the CLR type. For example, 300
        // fails for byte and 1.5 fails for int, because the TryGet methods reject out-of-range or
        // fractional numbers, and a float or double must also be finite.
        bool parsed;
        object? expected;
        // A string field also accepts JSON null and then expects null. For bool, expected is false
        // when parsing failed, but the parsed check at the end throws first.
        if (type == typeof(string)) { parsed = value.ValueKind is JsonValueKind.String or JsonValueKind.Null; expected = parsed ? value.GetString() : null; }
        else if (type == typeof(bool)) { parsed = value.ValueKind is JsonValueKind.True or JsonValueKind.False; expected = parsed && value.GetBoolean(); }
        else if (type.IsEnum)
        {
            // A name must match a declared enum name exactly, case included, before Enum.Parse
            // runs. A number is checked as the underlying integer type, with the live enum
            // converted to that type, so 3 matches an enum value whose underlying number is 3.
            if (value.ValueKind == JsonValueKind.String)
            {
                var name = value.GetString();
                if (!Enum.GetNames(type).Contains(name, StringComparer.Ordinal)) throw new InvalidOperationException($"Invalid native enum name: {path}");
                expected = Enum.Parse(type, name!);
                if (compare && !Equals(expected, actual)) Mismatch();
            }
            else
            {
                var underlying = Enum.GetUnderlyingType(type);
                Validate(value, underlying, path, compare && actual != null ? Convert.ChangeType(actual, underlying, System.Globalization.CultureInfo.InvariantCulture) : actual, compare);
            }
            return;
        }
        else if (type == typeof(byte)) { parsed = value.TryGetByte(out var parsedValue); expected = parsedValue; }
        else if (type == typeof(sbyte)) { parsed = value.TryGetSByte(out var parsedValue); expected = parsedValue; }
        else if (type == typeof(short)) { parsed = value.TryGetInt16(out var parsedValue); expected = parsedValue; }
        else if (type == typeof(ushort)) { parsed = value.TryGetUInt16(out var parsedValue); expected = parsedValue; }
        else if (type == typeof(int)) { parsed = value.TryGetInt32(out var parsedValue); expected = parsedValue; }
        else if (type == typeof(uint)) { parsed = value.TryGetUInt32(out var parsedValue); expected = parsedValue; }
        else if (type == typeof(long)) { parsed = value.TryGetInt64(out var parsedValue); expected = parsedValue; }
        else if (type == typeof(ulong)) { parsed = value.TryGetUInt64(out var parsedValue); expected = parsedValue; }
        else if (type == typeof(float)) { parsed = value.TryGetSingle(out var parsedValue) && float.IsFinite(parsedValue); expected = parsedValue; }
        else if (type == typeof(double)) { parsed = value.TryGetDouble(out var parsedValue) && double.IsFinite(parsedValue); expected = parsedValue; }
        else
        {
            // Arrays, List`1 in either namespace and Il2Cpp arrays are validated element by
            // element, with paths such as name.items[2].
            var element = ListElementType(type);
            if (element != null)
            {
                if (value.ValueKind != JsonValueKind.Array) throw new InvalidOperationException($"Expected native list: {path}");
                // The indexer is the public Item property taking an int and returning the element
                // type. Arrays are read through Array.GetValue instead.
                var indexer = type.IsArray ? null : type.GetProperty("Item", BindingFlags.Public | BindingFlags.Instance, null, element, [typeof(int)], null)!;
                if (compare)
                {
                    if (actual == null) Mismatch();
                    // The live collection's length must equal the JSON array's length. It is read
                    // from Count when the type has one, and from Length otherwise.
                    if ((type.IsArray ? ((Array)actual!).Length : (int)Get(actual!, (type.GetProperty("Count", BindingFlags.Public | BindingFlags.Instance) != null) ? "Count" : "Length")!) != value.GetArrayLength()) Mismatch();
                }
                var index = 0;
                foreach (var item in value.EnumerateArray())
                {
                    var child = !compare ? null : type.IsArray ? ((Array)actual!).GetValue(index) : indexer!.GetValue(actual, [index]);
                    Validate(item, element, $"{path}[{index++}]", child, compare);
                }
                return;
            }
            // Anything else must be a JSON object whose keys map to members of the type.
            if (value.ValueKind != JsonValueKind.Object) throw new InvalidOperationException($"Expected native object: {path}");
            if (compare && actual == null) Mismatch();
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in value.EnumerateObject())
            {
                // JsonDocument keeps duplicate keys, so they are rejected here instead of checking
                // two values against one member.
                if (!names.Add(property.Name)) throw new InvalidOperationException($"Duplicate native field: {path}.{property.Name}");
                // Member lookup is case-sensitive. A readable, writable, non-indexed property
                // wins, then a public field that is not readonly; anything else throws as unknown
                // or unwritable.
                var propertyInfo = type.GetProperty(property.Name, BindingFlags.Public | BindingFlags.Instance);
                var field = type.GetField(property.Name, BindingFlags.Public | BindingFlags.Instance);
                var fieldType = propertyInfo is { CanRead: true, CanWrite: true } && propertyInfo.GetIndexParameters().Length == 0 ? propertyInfo.PropertyType
                    : field is { IsInitOnly: false } ? field.FieldType : null;
                if (fieldType == null) throw new InvalidOperationException($"Unknown or unwritable native field: {path}.{property.Name}");
                // The live value is read from the property when one exists, and from the field
                // otherwise.
                var child = !compare ? null : propertyInfo != null ? propertyInfo.GetValue(actual) : field!.GetValue(actual);
                Validate(property.Value, fieldType, $"{path}.{property.Name}", child, compare);
            }
            return;
        }
        // Reached only from the scalar branches. A value of the wrong JSON kind or range throws
        // with the CLR type name.
        if (!parsed) throw new InvalidOperationException($"Invalid native field type: {path} ({type.Name})");
        // Boxed values compare by Equals, so expected and actual must agree in CLR type as well as
        // value.
        if (compare && !Equals(expected, actual)) Mismatch();
    }

    /// <summary>
    /// Returns the element type of a managed array, or of a type that is or derives from List`1 in
    /// either namespace or Il2CppArrayBase`1. Walking base types catches subclasses. Returns null
    /// for everything else.
    /// </summary>
    private static Type? ListElementType(Type type)
    {
        if (type.IsArray) return type.GetElementType();
        for (var current = type; current != null; current = current.BaseType)
            if (current.IsGenericType)
            {
                var definition = current.GetGenericTypeDefinition().FullName;
                if (definition is "System.Collections.Generic.List`1" or "Il2CppSystem.Collections.Generic.List`1" or "Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase`1")
                    return current.GetGenericArguments()[0];
            }
        return null;
    }

    /// <summary>Compiles and caches a table's static <c>GetBlock</c> and its <c>persistentID</c> reader.</summary>
    private static NativeBlockReader BlockReader(Type type)
    {
        // The first call per table type pays for reflection and compilation; later calls reuse the
        // cached delegates.
        if (BlockReaders.TryGetValue(type, out var cached)) return cached;
        var method = type.GetMethod("GetBlock", Members, null, [typeof(uint)], null)
                     ?? throw new MissingMethodException(type.FullName, "GetBlock(uint)");
        // Only a static GetBlock can be compiled into a call that takes no instance.
        if (!method.IsStatic) throw new MissingMethodException(type.FullName, "static GetBlock(uint)");

        // A native persistentID can be a property or field, so resolve the concrete member once
        // and compile it. Calling GetValue for every auditable block pays reflection for no benefit.
        var property = type.GetProperty("persistentID", Members);
        var field = type.GetField("persistentID", Members);
        if (property == null && field == null) throw new MissingMemberException(type.FullName, "persistentID");
        var id = Expression.Parameter(typeof(uint), "id");
        var value = Expression.Parameter(typeof(object), "value");
        var typed = Expression.Convert(value, type);
        MemberExpression getter = property != null ? Expression.Property(typed, property) : Expression.Field(typed, field!);
        // Any type other than uint is refused up front, so the compiled getter returns the member
        // as it stands.
        if (getter.Type != typeof(uint)) throw new InvalidOperationException($"Native persistentID is not UInt32: {type.FullName}");
        var reader = new NativeBlockReader(
            Expression.Lambda<Func<uint, object?>>(Expression.Convert(Expression.Call(method, id), typeof(object)), id).Compile(),
            Expression.Lambda<Func<object, uint>>(Expression.Convert(getter, typeof(uint)), value).Compile());
        BlockReaders.Add(type, reader);
        return reader;
    }

    private static Type NativeType(string name) => FindNativeType(name) ?? throw new InvalidOperationException("Native type unavailable: " + name);

    private static Type? FindNativeType(string name)
    {
        if (NativeTypes.TryGetValue(name, out var cached)) return cached;
        // Searches every loaded assembly in load order and keeps the first that defines the full
        // name.
        var found = AppDomain.CurrentDomain.GetAssemblies().Select(assembly => assembly.GetType(name, false)).FirstOrDefault(type => type != null);
        if (found != null) NativeTypes.Add(name, found);
        return found;
    }


    private static object? Get(object target, string name)
    {
        // A Type target means a static member, read with a null instance. Properties are tried
        // before fields, and a missing member throws MissingMemberException.
        var type = target as Type ?? target.GetType();
        var instance = target is Type ? null : target;
        if (type.GetProperty(name, Members) is { } property) return property.GetValue(instance);
        return (type.GetField(name, Members) ?? throw new MissingMemberException(type.FullName, name)).GetValue(instance);
    }
    private static void Set(object target, string name, object? value)
    {
        // Works on instances only; Renumber and Write use it to set Index.
        var type = target.GetType();
        if (type.GetProperty(name, Members) is { } property) property.SetValue(target, value);
        else (type.GetField(name, Members) ?? throw new MissingMemberException(type.FullName, name)).SetValue(target, value);
    }
    private static object? Call(object target, string name, params object?[] args)
    {
        var type = target as Type ?? target.GetType();
        var key = (type, name, string.Join(",", args.Select(arg => arg?.GetType().FullName ?? "null")));
        if (!Methods.TryGetValue(key, out var method))
            Methods.Add(key, method = type.GetMethods(Members).Single(candidate =>
                candidate.Name == name && !candidate.IsGenericMethodDefinition && candidate.GetParameters().Length == args.Length &&
                candidate.GetParameters().Select((parameter, index) => (Parameter: parameter, index)).All(match => args[match.index] == null || match.Parameter.ParameterType.IsInstanceOfType(args[match.index]))));
        // A Type target is invoked as static with a null instance.
        return method.Invoke(target is Type ? null : target, args);
    }

    private static object Deserialize(Type type, string json)
    {
        var cellJson = NativeType("CellJSON");
        if (!Deserializers.TryGetValue(type, out var method))
            Deserializers.Add(type, method = cellJson.GetMethods(Members).Single(candidate => candidate.Name == "Deserialize" && candidate.IsGenericMethodDefinition).MakeGenericMethod(type));
        // Uses the same GameData settings as Serialize, and a null result throws.
        return method.Invoke(null, [json, Get(cellJson, "JSONSettings_GameData")]) ?? throw new InvalidOperationException("Native block deserialization returned null.");
    }

    /// <summary>Audits every table the ledger holds rows in.</summary>
    public static IReadOnlyList<string> AuditOwnership() => AuditOwnership([]);

    /// <summary>Every published or amended table must prove that its <c>ById</c>, <c>byName</c>, and wrapper agree.</summary>
    private static IReadOnlyList<string> AuditOwnership(IEnumerable<Type> touched)
    {
        // Collects problem descriptions instead of throwing; an empty list means every checked
        // table agrees.
        var problems = new List<string>();
        var rows = DataBlockLedger.Shared.Rows.ToList();
        // Tables come from the ledger rows plus any passed in, each checked once. A table a
        // transaction wrote but holds no rows in is therefore still checked.
        foreach (var table in rows.Select(entry => entry.Item2.Table).Concat(touched).Distinct())
            try
            {
                // For each table, the wrapper list, the ID map and the name map must agree. Any
                // exception while reading one table is recorded as unreadable, and the loop goes
                // on to the next.
                var wrapper = Get(table, "Wrapper")!;
                var blocks = Get(wrapper, "Blocks")!;
                var byId = Get(table, "s_blockByID")!;
                var byName = Get(table, "s_blockIDByName")!;
                var label = Label(table);
                var wrapperCount = Count(blocks);
                var wrapperKeys = new HashSet<object?>();
                for (var i = 0; i < wrapperCount; i++)
                {
                    // Each wrapper slot must be non-null, must resolve through the ID map to the
                    // same native object, and must have its name map to its id.
                    var block = Call(blocks, "get_Item", i);
                    if (block == null) { problems.Add($"{label}: empty wrapper slot {i}"); continue; }
                    // Pointer keys let the ledger check below match a ledger object against a
                    // different wrapper over the same block.
                    wrapperKeys.Add(ObjectKey(block));
                    var id = (uint)Get(block, "persistentID")!;
                    var name = (string)Get(block, "name")! ?? "";
                    if (!Has(byId, id) || !SameObject(Call(byId, "get_Item", id)!, block)) problems.Add($"{label}/{id}: wrapper slot {i} is not the row its ID resolves to");
                    if (!Has(byName, name) || (uint)Call(byName, "get_Item", name)! != id) problems.Add($"{label}/{id}: name {name} does not map to its ID");
                }
                // Equal counts rule out map entries that no wrapper slot accounts for. For
                // example, 10 wrapper rows against 11 IDs reports "Item: 10 wrapper rows, 11 IDs,
                // 10 names".
                if (Count(byId) != wrapperCount || Count(byName) != wrapperCount) problems.Add($"{label}: {wrapperCount} wrapper rows, {Count(byId)} IDs, {Count(byName)} names");
                // Every ledger row for the table must still be the object its mod published. It
                // must be present in the ID map and the wrapper, with its recorded name mapping to
                // its id.
                foreach (var (id, row) in rows.Where(entry => entry.Item2.Table == table))
                {
                    if (!Has(byId, id) || !SameObject(Call(byId, "get_Item", id)!, row.Value) || !wrapperKeys.Contains(ObjectKey(row.Value))) problems.Add($"{label}/{id}: not the object {row.Mod} published");
                    if (!Has(byName, row.Name) || (uint)Call(byName, "get_Item", row.Name)! != id) problems.Add($"{label}/{id}: {row.Mod}'s name {row.Name} does not map to it");
                }
            }
            catch (Exception error) { problems.Add($"{Label(table)}: unreadable ({error.GetBaseException().Message})"); }
        return problems;
    }

    private static Localization.GameDataTextLocalizationService? CurrentService()
    {
        // The service is fetched through an Il2Cpp TryCast, so a service of another class gives
        // null. The method also returns null while the language is InvalidLanguage, so text
        // updates wait for a real language.
        var service = Localization.Text.TextLocalizationService?.TryCast<Localization.GameDataTextLocalizationService>();
        return service != null && service.CurrentLanguage != Localization.Language.InvalidLanguage ? service : null;
    }

    /// <summary>
    /// Steps are staged while Open, and Commit moves to Committed; Release or Revert then ends the
    /// transaction as Released or Reverted. Commit and Revert set Failed before their work, so a
    /// throw from either leaves the transaction unusable. Every public method checks its required
    /// phase.
    /// </summary>
    public sealed class Transaction(string owner)
    {
        private enum Kind { Add, Replace, Remove }
        private enum Phase { Open, Committed, Released, Reverted, Failed }

        /// <summary>
        /// One staged change. Table, Id, Name, Value and Supplied come from staging, and Check
        /// fills Old, OldName and the three native containers just before writing. Write fills
        /// Position and Shifted, which Undo reads.
        /// </summary>
        private sealed class Step
        {
            internal Kind Kind;
            internal Type Table = null!;
            internal string Name = "";
            internal string OldName = "";
            internal uint Id;
            internal object Value = null!;
            /// <summary>
            /// The row the ledger held before a Replace or Remove; Release clears it.
            /// </summary>
            internal object Old = null!;
            /// <summary>
            /// The validated JSON root of a strict definition, which ReadBack compares against the
            /// live row; null otherwise.
            /// </summary>
            internal JsonElement? Supplied;
            internal object Blocks = null!;
            internal object ById = null!;
            internal object ByName = null!;
            /// <summary>
            /// Stays -1 until Write finds or assigns the row's wrapper slot. Undo of a Remove
            /// reinserts the row only when it is set.
            /// </summary>
            internal int Position = -1;
            /// <summary>The wrapper rows that stood after the removed one, by their displayed index.</summary>
            internal int[] Shifted = [];
        }

        private Phase _phase;
        private readonly List<Step> _steps = [];
        /// <summary>
        /// Ids and names already staged per table, so a second step for the same identity is
        /// refused while staging. Removals claim only their id.
        /// </summary>
        private readonly HashSet<(Type, uint)> _ids = [];
        private readonly HashSet<(Type, string)> _names = [];

        /// <summary>
        /// A null or empty owner throws when the transaction is constructed.
        /// </summary>
        public string Owner { get; } = string.IsNullOrEmpty(owner) ?
            throw new ArgumentException("Name the owner (a mod ID).", nameof(owner)) : owner;

        public void Add(NativeDataBlockRegistration definition, bool strictFields = false) => Stage(Kind.Add, definition, strictFields);

        /// <summary>Stage an already-resolved block.</summary>
        public void Add(object block) => Stage(Kind.Add, block, null);
        public void Replace(NativeDataBlockRegistration definition, bool strictFields = false) => Stage(Kind.Replace, definition, strictFields);
        public void Replace(object block) => Stage(Kind.Replace, block, null);

        public void Remove(string type, uint id)
        {
            RequirePhase(Phase.Open);
            var table = NativeType($"GameData.{type}DataBlock");
            // Zero is never accepted as an id. The row's name and ownership are resolved later by
            // Check.
            if (id == 0 || !_ids.Add((table, id))) throw new InvalidOperationException($"Duplicate or invalid native block identity: {type}/{id}");
            _steps.Add(new() { Kind = Kind.Remove, Table = table, Id = id });
        }

        private void Stage(Kind kind, NativeDataBlockRegistration definition, bool strict)
        {
            RequirePhase(Phase.Open);
            var table = NativeType($"GameData.{definition.Type}DataBlock");
            // When the definition names a source row, that row must exist now and report the same
            // persistentID.
            if (definition.SourceId is { } source)
            {
                var current = Call(table, "GetBlock", source);
                if (current == null || (uint)Get(current, "persistentID")! != source) throw new InvalidOperationException($"Missing native source {definition.Type}/{source}");
            }
            // Parse once and reuse the root: strict definitions otherwise pay for two JsonDocuments.
            using var document = JsonDocument.Parse(definition.Json);
            // Strict staging validates twice: first for shape before the game deserializer runs,
            // then against the deserialized block to catch any field not taken as written.
            if (strict) Validate(document.RootElement, table, definition.Name);
            var block = Deserialize(table, definition.Json);
            if (strict) Validate(document.RootElement, table, definition.Name, block, true);
            // The deserialized block must keep the id and name the definition declares, since the
            // ledger and the maps are keyed by them.
            if ((uint)Get(block, "persistentID")! != definition.PersistentId || (string)Get(block, "name")! != definition.Name) throw new InvalidOperationException($"Native block identity changed during deserialization: {definition.Name}");
            // Clone detaches the root from the JsonDocument, which is disposed when this method
            // returns; ReadBack needs the root after that.
            Stage(kind, block, strict ? document.RootElement.Clone() : null);
        }

        private void Stage(Kind kind, object block, JsonElement? supplied)
        {
            RequirePhase(Phase.Open);
            var (table, id, name) = Identity(block);
            // Rejects id zero, an empty name, and any id or name this transaction has already
            // staged in the table.
            if (id == 0 || name.Length == 0 || !_ids.Add((table, id)) || !_names.Add((table, name))) throw new InvalidOperationException($"Duplicate or invalid native block identity: {name}");
            _steps.Add(new() { Kind = kind, Table = table, Id = id, Name = name, Value = block, Supplied = supplied });
        }

        public void Commit()
        {
            RequirePhase(Phase.Open);
            // Removals first, then replacements, then additions, so a name an earlier step frees is free for the later ones.
            _phase = Phase.Failed;
            // OrderBy is stable, so steps of one kind keep the order in which they were staged.
            var ordered = _steps.OrderBy(step => step.Kind == Kind.Remove ? 0 : step.Kind == Kind.Replace ? 1 : 2).ToArray();
            _steps.Clear();
            _steps.AddRange(ordered);
            var released = new HashSet<(Type, string)>();
            // Every step is checked before any is written, so a conflict leaves the native tables
            // untouched.
            foreach (var step in _steps) Check(step, released);
            // If the audit inside Rollback finds problems, it throws the audit exception in place
            // of the original. Otherwise throw rethrows the original failure.
            var written = new List<Step>();
            try
            {
                // A step joins written before its Write runs, so a Write that throws halfway is
                // still undone. Undo handles each part whether or not it took effect.
                foreach (var step in _steps) { written.Add(step); Write(step); }
                // Readback runs only after all writes, so a later step that disturbed an earlier
                // one is caught too.
                foreach (var step in _steps) ReadBack(step, false);
            }
            catch (Exception error) { Rollback(written, error); throw; }
            // The ledger changes only after every step has read back correctly. Removed rows are
            // forgotten, and the rest are recorded under this owner with the object just written.
            foreach (var step in _steps)
                if (step.Kind == Kind.Remove) DataBlockLedger.Shared.Forget(step.Table, step.Id);
                else DataBlockLedger.Shared.Owns(step.Table, step.Id, Owner, step.Name, step.Value);
            // Committed is set before the text updates, so a throw from them still leaves Revert
            // possible.
            _phase = Phase.Committed;
            foreach (var step in _steps)
                if (step.Kind == Kind.Remove) Withdrawn(step.Old);
                else Published(step.Value);
        }

        /// <summary>Let go of the previous rows once callers no longer need fallback values.</summary>
        public void Release()
        {
            RequirePhase(Phase.Committed);
            // Dropping Old makes Revert impossible, so Released is final.
            foreach (var step in _steps) step.Old = null!;
            _phase = Phase.Released;
        }

        /// <summary>Return the previous ledger and native-table state without promising undo across later reloads.</summary>
        public void Revert()
        {
            RequirePhase(Phase.Committed);
            _phase = Phase.Failed;
            // The ledger is restored first. Added rows are forgotten, replaced rows go back to
            // their old name and object, and removed rows are owned again under their name.
            foreach (var step in _steps)
                if (step.Kind == Kind.Add) DataBlockLedger.Shared.Forget(step.Table, step.Id);
                else DataBlockLedger.Shared.Owns(step.Table, step.Id, Owner, step.Kind == Kind.Replace ? step.OldName : step.Name, step.Old);
            try
            {
                // Steps are undone in reverse commit order, so additions come off first, then
                // replacements, and removals go back last.
                for (var i = _steps.Count - 1; i >= 0; i--) Undo(_steps[i]);
                // Reverted readback expects old rows present under their old names. A failure runs
                // the audit, which throws when the tables disagree; otherwise the original error
                // is rethrown and the phase stays Failed.
                foreach (var step in _steps) ReadBack(step, true);
            }
            catch (Exception error) { Audited(error); throw; }
            _phase = Phase.Reverted;
            // The text caches follow: added texts are withdrawn, and the old rows, whether removed
            // or replaced, are published again.
            foreach (var step in _steps)
                if (step.Kind == Kind.Add) Withdrawn(step.Value);
                else Published(step.Old);
        }

        private void RequirePhase(Phase phase)
        {
            if (_phase != phase) throw new InvalidOperationException($"Native table transaction is {_phase}, not {phase}.");
        }

        private void Check(Step step, HashSet<(Type Table, string Name)> released)
        {
            // The containers are captured now so ReadBack can tell whether any of them was swapped
            // for a new object during the commit.
            step.Blocks = Get(Get(step.Table, "Wrapper")!, "Blocks")!;
            step.ById = Get(step.Table, "s_blockByID")!;
            step.ByName = Get(step.Table, "s_blockIDByName")!;
            if (step.Kind == Kind.Add)
            {
                // An add goes through Classify, with names freed by earlier steps of this commit
                // counted as free.
                if (Classify(step.Table, Owner, step.Id, step.Name, out var reason, name => released.Contains((step.Table, name))) != DataBlockResult.Free) throw new NativeDataBlockConflictException(reason);
                return;
            }
            // Replace and Remove need a row this owner holds in the ledger, which the live ID map
            // still resolves to the same object. A foreign or stale row throws, naming the ledger
            // owner when there is one.
            if (!DataBlockLedger.Shared.TryGet(step.Table, step.Id, out var owned) || owned.Mod != Owner || !Has(step.ById, step.Id) || !SameObject(Call(step.ById, "get_Item", step.Id)!, owned.Value))
                throw new NativeDataBlockConflictException($"Native row is not owned by {Owner}: {Label(step.Table)}/{step.Id}" + (owned.Mod == null ? "" : $" (added by {owned.Mod})"));
            step.Old = owned.Value;
            step.OldName = owned.Name;
            // A removal takes its name from the ledger and frees that name for later steps.
            if (step.Kind == Kind.Remove) { step.Name = owned.Name; released.Add((step.Table, step.Name)); return; }
            if (step.Name == owned.Name) return;
            // A rename needs the new name to be free or freed earlier, and then frees the old one.
            // For example, renaming X to Y lets a later add named X pass.
            if (Has(step.ByName, step.Name) && !released.Contains((step.Table, step.Name))) throw new NativeDataBlockConflictException($"Native name collision: {step.Name} / {Call(step.ByName, "get_Item", step.Name)}");
            released.Add((step.Table, owned.Name));
        }

        private static int Find(object blocks, object value)
        {
            var count = Count(blocks);
            // Scans by native identity and returns -1 when the object is not in the list.
            for (var i = 0; i < count; i++) if (SameObject(Call(blocks, "get_Item", i)!, value)) return i;
            return -1;
        }

        /// <summary>Resequence the displayed index of every wrapper row from this position on.</summary>
        private static void Renumber(object blocks, int from)
        {
            var count = Count(blocks);
            // Index is set to the list position. For example, after the row at position 1 is
            // removed from five rows, the three rows that followed are numbered 1, 2 and 3.
            for (var i = from; i < count; i++) Set(Call(blocks, "get_Item", i)!, "Index", i);
        }

        /// <summary>Apply one step to the wrapper list and both lookup maps.</summary>
        private static void Write(Step step)
        {
            switch (step.Kind)
            {
            case Kind.Add:
                // An add goes to the end of the wrapper, takes the current count as its Index, and
                // then enters both maps.
                step.Position = Count(step.Blocks);
                Set(step.Value, "Index", step.Position);
                Call(step.Blocks, "Add", step.Value);
                Call(step.ById, "Add", step.Id, step.Value);
                Call(step.ByName, "Add", step.Name, step.Id);
                break;
            case Kind.Replace:
                // A replacement keeps the old row's wrapper slot and Index. The name map changes
                // only on a rename.
                step.Position = Find(step.Blocks, step.Old);
                if (step.Position < 0) throw new InvalidOperationException($"Native row is missing from its wrapper: {step.OldName}");
                Set(step.Value, "Index", Get(step.Old, "Index")!);
                Call(step.Blocks, "set_Item", step.Position, step.Value);
                Call(step.ById, "set_Item", step.Id, step.Value);
                if (step.Name != step.OldName)
                {
                    Call(step.ByName, "Remove", step.OldName);
                    Call(step.ByName, "Add", step.Name, step.Id);
                }
                break;
            case Kind.Remove:
                step.Position = Find(step.Blocks, step.Old);
                if (step.Position < 0) throw new InvalidOperationException($"Native row is missing from its wrapper: {step.Name}");
                var tail = Count(step.Blocks);
                // Record every displayed index that followed it now, so an audited failure after this
                // point can put both the row and the numbering back rather than leave a gap nothing caused.
                step.Shifted = new int[tail - step.Position - 1];
                for (var j = 0; j < step.Shifted.Length; j++)
                    step.Shifted[j] = (int)Get(Call(step.Blocks, "get_Item", step.Position + 1 + j)!, "Index")!;
                Call(step.Blocks, "RemoveAt", step.Position);
                Call(step.ById, "Remove", step.Id);
                Call(step.ByName, "Remove", step.Name);
                // Nothing else numbers these rows, so the tail would otherwise keep indices that disagree with their position.
                Renumber(step.Blocks, step.Position);
                break;
            }
        }

        private static void Undo(Step step)
        {
            switch (step.Kind)
            {
            case Kind.Add:
                // Each part of an add is undone only if it took effect and still refers to this
                // block. A map entry that now belongs to another row is left alone.
                var position = Find(step.Blocks, step.Value);
                if (position >= 0)
                {
                    Call(step.Blocks, "RemoveAt", position);
                    Renumber(step.Blocks, position);
                }
                if (Has(step.ById, step.Id) && SameObject(Call(step.ById, "get_Item", step.Id)!, step.Value)) Call(step.ById, "Remove", step.Id);
                // The name is dropped only once the id is gone and the name still maps to this id.
                if (!Has(step.ById, step.Id) && Has(step.ByName, step.Name) && (uint)Call(step.ByName, "get_Item", step.Name)! == step.Id) Call(step.ByName, "Remove", step.Name);
                break;
            case Kind.Replace:
                // The old row goes back into the slot the replacement occupies, and into the ID
                // map if the replacement still holds it. A rename is reversed by dropping the new
                // name when it maps to this id and restoring the old name if it is absent.
                var replacement = Find(step.Blocks, step.Value);
                if (replacement >= 0) Call(step.Blocks, "set_Item", replacement, step.Old);
                if (Has(step.ById, step.Id) && SameObject(Call(step.ById, "get_Item", step.Id)!, step.Value)) Call(step.ById, "set_Item", step.Id, step.Old);
                if (step.Name != step.OldName)
                {
                    if (Has(step.ByName, step.Name) && (uint)Call(step.ByName, "get_Item", step.Name)! == step.Id) Call(step.ByName, "Remove", step.Name);
                    if (!Has(step.ByName, step.OldName)) Call(step.ByName, "Add", step.OldName, step.Id);
                }
                break;
            case Kind.Remove:
                // Reinsertion happens only when Write had located the row and the row is not back
                // in the list already.
                if (step.Position >= 0 && Find(step.Blocks, step.Old) < 0)
                {
                    var count = Count(step.Blocks);
                    // The position is clamped to the current count in case the list has since
                    // shrunk.
                    var index = Math.Min(step.Position, count);
                    Call(step.Blocks, "Insert", index, step.Old);
                    // If the tail is untouched, restoring the old indices restores the exact listing;
                    // otherwise we renumber so no row keeps an index that no longer matches its place.
                    if (index == step.Position && count - index == step.Shifted.Length)
                        for (var i = 0; i < step.Shifted.Length; i++) Set(Call(step.Blocks, "get_Item", index + 1 + i)!, "Index", step.Shifted[i]);
                    else Renumber(step.Blocks, index);
                }
                // The maps regain the id and the name only where these are now absent, so an entry
                // another row has since taken is kept.
                if (!Has(step.ById, step.Id)) Call(step.ById, "Add", step.Id, step.Old);
                if (!Has(step.ByName, step.Name)) Call(step.ByName, "Add", step.Name, step.Id);
                break;
            }
        }

        private static void ReadBack(Step step, bool reverted)
        {
            // The writes went into the containers Check captured. If the table now holds a
            // different wrapper list or map, readback fails.
            if (!SameObject(Get(Get(step.Table, "Wrapper")!, "Blocks")!, step.Blocks) || !SameObject(Get(step.Table, "s_blockByID")!, step.ById) || !SameObject(Get(step.Table, "s_blockIDByName")!, step.ByName))
                throw new InvalidOperationException("Native table containers were replaced: " + Label(step.Table));
            // After a commit, removed steps must be gone; after a revert, added ones must be. The
            // expected row is the old one for removals and for every revert, and the new one
            // otherwise, and a reverted rename expects the old name.
            var removed = reverted ? step.Kind == Kind.Add : step.Kind == Kind.Remove;
            var value = reverted ? step.Old : step.Kind == Kind.Remove ? step.Old : step.Value;
            var name = reverted && step.Kind == Kind.Replace ? step.OldName : step.Name;
            if (removed)
            {
                if (Has(step.ById, step.Id) || (Has(step.ByName, name) && (uint)Call(step.ByName, "get_Item", name)! == step.Id) || Find(step.Blocks, value) >= 0) throw new InvalidOperationException($"Native row was not removed: {Label(step.Table)}/{name}");
                return;
            }
            var byId = Has(step.ById, step.Id) ? Call(step.ById, "get_Item", step.Id) : null;
            var position = Find(step.Blocks, value);
            var fetched = Call(step.Table, "GetBlock", step.Id);
            // A present row must be the same native object in the ID map, the wrapper and the
            // table's own GetBlock. It must be mapped by name to its id and carry that id and name
            // itself.
            if (!SameObject(byId, value) || position < 0 || !SameObject(fetched, value) || !Has(step.ByName, name) || (uint)Call(step.ByName, "get_Item", name)! != step.Id || (uint)Get(value, "persistentID")! != step.Id || (string)Get(value, "name")! != name)
                throw new InvalidOperationException($"Native table readback failed: {Label(step.Table)}/{name}");
            if (step.Kind == Kind.Replace && step.OldName != step.Name)
            {
                // After a rename, the name no longer in use must not still map to this id.
                var stale = reverted ? step.Name : step.OldName;
                if (Has(step.ByName, stale) && (uint)Call(step.ByName, "get_Item", stale)! == step.Id) throw new InvalidOperationException($"Native table kept a replaced name: {Label(step.Table)}/{stale}");
            }
            if (!reverted && step.Supplied is { } expected)
            {
                // Strict definitions are compared field by field against all three views of the
                // row. Each view uses its own path suffix in failure messages.
                Validate(expected, step.Table, name + ".byID", byId, true);
                Validate(expected, step.Table, name + ".Wrapper", Call(step.Blocks, "get_Item", position), true);
                Validate(expected, step.Table, name + ".GetBlock", fetched, true);
            }
        }

        private void Rollback(List<Step> written, Exception error)
        {
            var undo = new List<Exception>();
            // Undo runs for every written step in reverse, collecting failures instead of
            // stopping, so one failed undo does not keep earlier steps in place.
            for (var i = written.Count - 1; i >= 0; i--)
                try { Undo(written[i]); }
                catch (Exception rollback) { undo.Add(rollback); }
            // The audit receives the original error alone, or an AggregateException with that
            // error first and every undo failure after it.
            Audited(undo.Count == 0 ? error : new AggregateException(new[] { error }.Concat(undo)));
        }

        /// <summary>Re-reads every table this transaction wrote, and throws the audit, so a caller that catches the original failure still learns whether the rows moved.</summary>
        private void Audited(Exception error)
        {
            // Only the tables this transaction touched are added to the ledger's tables for the
            // audit.
            var tables = _steps.Select(step => step.Table);
            var problems = AuditOwnership(tables);
            // A clean audit returns so the caller rethrows its own error. Otherwise the failure is
            // logged for this owner and thrown as an audit exception wrapping the error.
            if (problems.Count == 0) return;
            var failure = new NativeDataBlockAuditException(error, problems);
            Log.For(Owner).Error("core-data-blocks-audit-failed", $"{failure.Message} Stop this mod's content until the game restarts. {error}");
            throw failure;
        }
    }
}
