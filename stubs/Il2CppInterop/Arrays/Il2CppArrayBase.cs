// Stand-in for Il2CppInterop's Il2CppArrayBase<T> (the base of game arrays), written from ForgeCore's callers: Length,
// the indexer and enumeration, and a fixed-size IList<T> as in Il2CppInterop; managed arrays convert to and from it.
using System.Collections;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays;

public abstract class Il2CppArrayBase<T> : Il2CppObjectBase, IList<T>
{
    protected Il2CppArrayBase(nint pointer) : base(pointer)
    {
    }

    public abstract int Length { get; }

    public abstract T this[int index] { get; set; }

    public IEnumerator<T> GetEnumerator()
    {
        for (var i = 0; i < Length; i++)
            yield return this[i];
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public int Count => Length;

    public bool IsReadOnly => false;

    public int IndexOf(T item)
    {
        for (var i = 0; i < Length; i++)
            if (EqualityComparer<T>.Default.Equals(this[i], item))
                return i;
        return -1;
    }

    public bool Contains(T item) => IndexOf(item) >= 0;

    public void CopyTo(T[] array, int arrayIndex)
    {
        for (var i = 0; i < Length; i++)
            array[arrayIndex + i] = this[i];
    }

    // A game array has a fixed length, as in Il2CppInterop.
    public void Add(T item) => throw new NotSupportedException();

    public void Clear() => throw new NotSupportedException();

    public void Insert(int index, T item) => throw new NotSupportedException();

    public bool Remove(T item) => throw new NotSupportedException();

    public void RemoveAt(int index) => throw new NotSupportedException();

    /// <summary>A managed copy of the elements.</summary>
    public static implicit operator T[](Il2CppArrayBase<T> array)
    {
        if (array == null)
            return null;
        var copy = new T[array.Length];
        for (var i = 0; i < copy.Length; i++)
            copy[i] = array[i];
        return copy;
    }

    public static implicit operator Il2CppArrayBase<T>(T[] array) => array == null ? null : new Held(array);

    /// <summary>A game array over a managed one (what an engine call hands back).</summary>
    private sealed class Held : Il2CppArrayBase<T>
    {
        private readonly T[] _items;

        public Held(T[] items) : base(0) => _items = items;

        public override int Length => _items.Length;

        public override T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }
    }
}
