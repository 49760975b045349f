// Stand-in for the game's CommunicationMenuData, written from ForgeCore's callers.

namespace Player;

/// <summary>The communication menu's table of categories and dialogs.</summary>
public class CommunicationMenuData : Il2CppSystem.Object
{
    public CommunicationMenuData(nint pointer) : base(pointer)
    {
    }

    public CommunicationMenuData() : base(0)
    {
    }

    /// <summary>The instance ProvideInstance hands out; a test sets it.</summary>
    public static CommunicationMenuData Instance { get; set; }

    public Il2CppSystem.Collections.Generic.List<Category> m_categories = new();

    public static CommunicationMenuData ProvideInstance() => Instance;

    public class Category : Il2CppSystem.Object
    {
        public Category(nint pointer) : base(pointer)
        {
        }

        public Category() : base(0)
        {
        }

        public uint Title;

        public Il2CppSystem.Collections.Generic.List<Dialog> Dialogs = new();
    }

    public class Dialog : Il2CppSystem.Object
    {
        public Dialog(nint pointer) : base(pointer)
        {
        }

        public Dialog() : base(0)
        {
        }

        public uint Title;

        public uint DialogUID;
    }
}
