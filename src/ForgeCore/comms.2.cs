/*
 * Flattens the communication menu data into one entry per dialog, each carrying the category
 * title, the dialog title and the dialog UID.
 */
namespace ForgeCore;

public readonly record struct CommsEntry(uint Category, uint Text, uint Dialog);

public static class Comms
{
    static global::PUI_CommunicationMenu? _menu;

    public static IReadOnlyList<CommsEntry> Entries()
    {
        var list = new List<CommsEntry>();
        var data = Player.CommunicationMenuData.ProvideInstance();
        // Returns an empty list when the menu data or its categories are missing; null categories,
        // dialog lists and dialogs are skipped.
        if (data == null || data.m_categories == null) return list;
        foreach (var cat in data.m_categories)
        {
            if (cat == null || cat.Dialogs == null) continue;
            foreach (var dialog in cat.Dialogs)
                if (dialog != null) list.Add(new CommsEntry(cat.Title, dialog.Title, dialog.DialogUID));
        }
        return list;
    }
}
