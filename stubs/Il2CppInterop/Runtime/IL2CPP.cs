// Stand-in for Il2CppInterop's IL2CPP (the runtime's native functions), written from ForgeCore's callers. Internal
// calls are answered by the engine stand-in (UnityEngine.InternalCalls.Find); objects, boxes and fields work on the
// native blocks of Il2CppObjectBase: a box keeps its value after a 16-byte header, and each field name asked for
// gets one offset in every block (m_CachedPtr the block's own-pointer word).
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime;

public static class IL2CPP
{
    private const int Header = 16;
    private static readonly Dictionary<nint, (Type Class, string Name)> Fields = new();
    private static readonly Dictionary<(Type, string), nint> FieldPointers = new();
    private static readonly Dictionary<string, int> Offsets = new() { ["m_CachedPtr"] = Il2CppObjectBase.CachedPtrOffset };

    /// <summary>The engine's internal call of that name, as a T; throws for a call the engine does not answer.</summary>
    public static T ResolveICall<T>(string signature) where T : Delegate
    {
        var found = UnityEngine.InternalCalls.Find(signature)
            ?? throw new EntryPointNotFoundException($"Unable to resolve internal call {signature}");
        return found as T ?? Called<T>(found, signature);
    }

    /// <summary>
    /// A T that passes its arguments on to the engine's function as a native call passes them: by position, the
    /// same layout whatever the managed names of the structs (the callers declare their own).
    /// </summary>
    private static T Called<T>(Delegate found, string signature) where T : Delegate
    {
        var to = typeof(T).GetMethod("Invoke")!;
        var from = found.GetType().GetMethod("Invoke")!;
        var parameters = to.GetParameters().Select(p => p.ParameterType).ToArray();
        if (from.GetParameters().Length != parameters.Length)
            throw new EntryPointNotFoundException($"The internal call {signature} takes {from.GetParameters().Length} arguments, not {parameters.Length}");
        var call = new DynamicMethod(signature, to.ReturnType, parameters.Prepend(found.GetType()).ToArray(),
            typeof(IL2CPP).Module, true);
        var il = call.GetILGenerator();
        for (var i = 0; i <= parameters.Length; i++)
            il.Emit(OpCodes.Ldarg, i);
        il.Emit(OpCodes.Callvirt, from);
        il.Emit(OpCodes.Ret);
        return (T)call.CreateDelegate(typeof(T), found);
    }

    /// <summary>A new, zeroed object of the class.</summary>
    public static nint il2cpp_object_new(nint klass)
    {
        var block = Il2CppObjectBase.Block();
        Marshal.WriteIntPtr(block, klass);
        return block;
    }

    /// <summary>A new box of the class holding a copy of the value at data.</summary>
    public static unsafe nint il2cpp_value_box(nint klass, nint data)
    {
        var box = il2cpp_object_new(klass);
        var type = Il2CppClassPointerStore.ClassAt(klass);
        if (type is { IsValueType: true })
            Buffer.MemoryCopy((void*)data, (void*)(box + Header), Il2CppObjectBase.BlockBytes - Header,
                RuntimeHelpers.SizeOf(type.TypeHandle));
        return box;
    }

    /// <summary>The value inside a box.</summary>
    public static nint il2cpp_object_unbox(nint obj) => obj + Header;

    /// <summary>The field of the class (or of a class it derives) with that name, or 0.</summary>
    public static nint GetIl2CppField(nint clazz, string fieldName)
    {
        var type = Il2CppClassPointerStore.ClassAt(clazz);
        if (type == null)
            return 0;
        const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        for (var t = type; t != null; t = t.BaseType)
            if (t.GetField(fieldName, all | BindingFlags.DeclaredOnly) != null
                || t.GetProperty(fieldName, all | BindingFlags.DeclaredOnly) != null)
                lock (Fields)
                {
                    if (!FieldPointers.TryGetValue((t, fieldName), out var field))
                    {
                        field = Il2CppObjectBase.Block();
                        FieldPointers[(t, fieldName)] = field;
                        Fields[field] = (t, fieldName);
                    }
                    return field;
                }
        return 0;
    }

    /// <summary>The field's byte offset inside an object's native block.</summary>
    public static uint il2cpp_field_get_offset(nint field)
    {
        lock (Fields)
        {
            var name = Fields[field].Name;
            if (!Offsets.TryGetValue(name, out var offset))
            {
                offset = Il2CppObjectBase.CachedPtrOffset + 8 * Offsets.Count;
                if (offset + 8 > Il2CppObjectBase.BlockBytes)
                    throw new InvalidOperationException("The stand-in's object blocks hold no more fields than " + Offsets.Count);
                Offsets[name] = offset;
            }
            return (uint)offset;
        }
    }
}
