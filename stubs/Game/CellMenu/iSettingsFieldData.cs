// Stand-in for the game's iSettingsFieldData, written from ForgeCore's callers: an interface of the game, a view of an object.
namespace CellMenu;

/// <summary>The data of a settings field: its setting, title and row prefab, and for a key row its action.</summary>
public class iSettingsFieldData : Il2CppSystem.Object
{
    public iSettingsFieldData(nint pointer) : base(pointer)
    {
    }

    public iSettingsFieldData() : base(0)
    {
    }

    public eCellSettingID SettingID;

    public string Title;

    /// <summary>The row the settings page copies for this field.</summary>
    public UnityEngine.GameObject RowPrefab;

    /// <summary>The action a key row binds.</summary>
    public InputAction action;
}
