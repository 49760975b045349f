// Stand-in for the game's CM_InventorySlotItem, written from ForgeCore's callers.
using System.Runtime.CompilerServices;
namespace CellMenu;

/// <summary>A lobby bar's inventory slot.</summary>
public class CM_InventorySlotItem : CM_LobbyScrollItem
{
    public CM_InventorySlotItem(nint pointer) : base(pointer)
    {
    }

    public CM_InventorySlotItem() : base(0)
    {
    }

    /// <summary>A press on the slot: its press event runs.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public new void OnBtnPress() => m_onBtnPress?.Invoke();

    /// <summary>The gear's name, archetype and description, and the texts that show them.</summary>
    public string GearPublicName;
    public string GearArchetypeName;
    public string GearDescription;
    public TMPro.TextMeshPro m_subTitleText;
    public TMPro.TextMeshPro m_descText;

    public void SetupAsWeaponPicker()
    {
    }

    /// <summary>Takes the gear's name from its id range and shows it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadData(Gear.GearIDRange idRange)
    {
        GearPublicName = idRange.PublicGearName;
        UpdateText();
    }

    /// <summary>Writes the gear's name, archetype and description into their texts.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateText()
    {
        if (m_nameText != null) m_nameText.text = GearPublicName;
        if (m_subTitleText != null) m_subTitleText.text = GearArchetypeName;
        if (m_descText != null) m_descText.text = GearDescription;
    }
}
