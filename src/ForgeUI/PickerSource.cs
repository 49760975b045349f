using System.Collections.Generic;

namespace ForgeUI;

// A kind of thing the picker shows: its slots, its tabs of entries, what the details box shows for one,
// and what picking does.
public abstract class PickerSource
{
	public abstract int SlotCount { get; }
	// The card for a slot in the list of slots.
	public abstract PickerCard SlotCard(int slot, bool chosen);
	// The entries of one tab.
	public abstract IReadOnlyList<PickerCard> Entries(int tab);
	// Picks an entry for a slot and returns the picker's answer.
	public abstract string Pick(int slot, int tab, int entry);
	public virtual string SlotsHeader => UIKit.Kit.Text("picker.slots");
	// How the picker lays out its tabs and entries.
	public virtual PickerLayout Layout => PickerLayout.Rows;
	// Whether the slots are shown numbered.
	public virtual bool NumberSlots => true;
	// Controls shown for the picker itself. Null = none.
	public virtual IReadOnlyList<UIControl> Settings => null;
	// What the details box shows for the settings.
	public virtual PickerInfo SettingsInfo => new();

	// The panel for a slot and entry; null = none.
	public virtual PickerPanel Panel(int slot, int entry) => null;

	// Picks a colour scheme for a slot; the base has none and returns null.
	public virtual string PickScheme(int slot, int scheme) => null;

	// By default a single tab with the localised "all" name.
	public virtual IReadOnlyList<string> Tabs
	{
		// One shared array rewritten on each read, so the name follows the current language. A
		// caller holding the list sees it change.
		get { _allTab[0] = UIKit.Kit.Text("picker.all"); return _allTab; }
	}
	// One tab's entries at a slot; by default the same at every slot.
	public virtual IReadOnlyList<PickerCard> Entries(int slot, int tab) => Entries(tab);

	// Controls for a slot and tab; null = none.
	public virtual IReadOnlyList<UIControl> Controls(int slot, int tab) => null;

	// The card that clears a slot.
	public virtual PickerCard ClearCard => new() { Title = UIKit.Kit.Text("picker.clear") };
	// What the details box shows for an entry, or for the slot when entry is negative: by default the card's
	// title, type, tint, icon and colour.
	public virtual PickerInfo Info(int slot, int tab, int entry)
	{
		var all = Entries(slot, tab);
		// A negative entry gives the slot's card as chosen. An entry past the end gives an empty
		// info.
		var card = entry >= 0 && entry < all.Count ? all[entry] : entry < 0 ? SlotCard(slot, true) : null;
		return card == null ? new PickerInfo()
			: new PickerInfo { Title = card.Title, Subtitle = card.Subtitle, Accent = card.Accent,
				Icon = card.Icon, Swatch = card.Swatch };
	}

	// The slot the picker opens on.
	public virtual int FirstSlot() => 0;
	// The slot a pick moves to; by default the same one.
	public virtual int SlotAfterPick(int slot) => slot;
	// Called when the picker closes.
	public virtual void Closed() { }
	// Which slot and tab show, and which entries and slots are in view.
	public virtual void Shown(int slot, int tab, int firstEntry, int lastEntry, int firstSlot, int lastSlot) { }

	// A click on the panel.
	public virtual void Clicked(PickerClick click) { }

	private readonly string[] _allTab = [""];
}
