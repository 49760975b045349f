// Stand-in helper for the game's menu classes, written from ForgeCore's callers: ForgeCore reads some menu fields
// (CM_Item.m_isHovering, CM_PageBase.m_tooltip) raw from native memory at the field's offset, so those fields keep
// their value in the object's native block, where such a read finds it.
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;

namespace CellMenu;

internal static class NativeFields
{
    /// <summary>The offset the runtime gives the field of that name in T's blocks.</summary>
    internal static int Offset<T>(string name) where T : Il2CppObjectBase =>
        (int)IL2CPP.il2cpp_field_get_offset(IL2CPP.GetIl2CppField(Il2CppClassPointerStore<T>.NativeClassPtr, name));

    internal static bool ReadBool(Il2CppObjectBase owner, int offset) => Marshal.ReadByte(owner.Pointer, offset) != 0;

    internal static void WriteBool(Il2CppObjectBase owner, int offset, bool value) =>
        Marshal.WriteByte(owner.Pointer, offset, value ? (byte)1 : (byte)0);

    /// <summary>The object whose pointer the field holds, or null.</summary>
    internal static T ReadObject<T>(Il2CppObjectBase owner, int offset) where T : Il2CppObjectBase
    {
        var pointer = Marshal.ReadIntPtr(owner.Pointer, offset);
        return pointer == 0 ? null : Il2CppObjectBase.At(pointer) as T;
    }

    internal static void WriteObject(Il2CppObjectBase owner, int offset, Il2CppObjectBase value) =>
        Marshal.WriteIntPtr(owner.Pointer, offset, value == null ? 0 : value.Pointer);
}
