// Stand-in for Il2CppInterop's Il2CppObjectBase, written from ForgeCore's callers: every object has a unique
// Pointer, and a table maps pointers back to the objects. A fresh pointer is the address of a zeroed native block,
// so the code's raw reads at an object's pointer (Marshal.ReadIntPtr at a field offset) read real memory: the
// block's word at CachedPtrOffset holds the object's own pointer while it lives (Unity's m_CachedPtr), 0 once it is
// collected; every other field reads 0. A wrapper made over a pointer that already has its object (the game's
// interface classes are made so) is a second view of that object: the table keeps the first, and Cast/TryCast reach
// it from the view.
using System.Runtime.InteropServices;

namespace Il2CppInterop.Runtime.InteropTypes;

public class Il2CppObjectBase
{
    /// <summary>Bytes of one object's native block: a 16-byte header, then the fields.</summary>
    internal const int BlockBytes = 256;

    /// <summary>Where a block keeps its own pointer while the object lives (m_CachedPtr).</summary>
    internal const int CachedPtrOffset = 16;

    private const int ChunkBlocks = 4096;
    private static readonly List<nint> Chunks = new();
    private static nint _free;
    private static int _left;
    private static readonly Dictionary<nint, Il2CppObjectBase> Objects = new();
    private bool _collected;

    /// <summary>A fresh object; a pointer of 0 gets a new one, as the injected classes' constructors expect.</summary>
    public Il2CppObjectBase(nint pointer)
    {
        Pointer = pointer != 0 ? pointer : NewPointer();
        lock (Objects)
            Objects.TryAdd(Pointer, this);
    }

    public Il2CppObjectBase() : this(0)
    {
    }

    public nint Pointer { get; private set; }

    /// <summary>True once the native object is gone (a destroyed Unity object, or one marked by a test); a view
    /// tells its object's state.</summary>
    public bool WasCollected
    {
        get => At(Pointer) is { } first && first != this ? first.WasCollected : _collected;
        set
        {
            _collected = value;
            if (InArena(Pointer))
                Marshal.WriteIntPtr(Pointer, CachedPtrOffset, value ? 0 : Pointer);
        }
    }

    /// <summary>Gives a copy made by MemberwiseClone a pointer of its own.</summary>
    internal void Rebase()
    {
        Pointer = NewPointer();
        _collected = false;
        lock (Objects)
            Objects[Pointer] = this;
    }

    /// <summary>A fresh native object: a zeroed block whose m_CachedPtr word holds its own address.</summary>
    internal static nint NewPointer()
    {
        var block = Block();
        Marshal.WriteIntPtr(block, CachedPtrOffset, block);
        return block;
    }

    /// <summary>A zeroed block of <see cref="BlockBytes"/> bytes, never freed (objects stay in the table).</summary>
    internal static unsafe nint Block()
    {
        lock (Chunks)
        {
            if (_left == 0)
            {
                _free = (nint)NativeMemory.AllocZeroed((nuint)(ChunkBlocks * BlockBytes));
                Chunks.Add(_free);
                _left = ChunkBlocks;
            }
            var block = _free;
            _free += BlockBytes;
            _left--;
            return block;
        }
    }

    private static bool InArena(nint pointer)
    {
        lock (Chunks)
            foreach (var chunk in Chunks)
                if (pointer >= chunk && pointer < chunk + ChunkBlocks * BlockBytes)
                    return true;
        return false;
    }

    /// <summary>The object that holds this pointer, or null.</summary>
    public static Il2CppObjectBase At(nint pointer)
    {
        lock (Objects)
            return Objects.TryGetValue(pointer, out var found) ? found : null;
    }

    public T Cast<T>() where T : Il2CppObjectBase =>
        TryCast<T>() ?? throw new InvalidCastException($"{GetType().FullName} is not {typeof(T).FullName}");

    /// <summary>This object as a T, or the object at its pointer when this is another view of it; null if neither.</summary>
    public T TryCast<T>() where T : Il2CppObjectBase => this as T ?? At(Pointer) as T;
}
