// Stand-in for Il2CppSystem.Type, written from ForgeCore's callers: one per class, naming the stand-in class it
// describes.
namespace Il2CppSystem;

public class Type : Object
{
    private static readonly Dictionary<System.Type, Type> Known = new();

    public Type(nint pointer) : base(pointer)
    {
    }

    private Type(System.Type managed) : base(0)
    {
        ManagedType = managed;
    }

    /// <summary>The stand-in class this type describes (for the engine stand-in's finds by type).</summary>
    public System.Type ManagedType { get; }

    public string Name => ManagedType?.Name;

    public string Namespace => ManagedType?.Namespace;

    /// <summary>The one Type of a class.</summary>
    internal static Type Of(System.Type managed)
    {
        lock (Known)
        {
            if (!Known.TryGetValue(managed, out var type))
                Known[managed] = type = new Type(managed);
            return type;
        }
    }
}
