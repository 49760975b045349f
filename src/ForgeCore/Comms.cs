/*
 * Flattens the game's communication menu data into a list of entries, one for each non-null
 * dialog, pairing its category's title and its own title with its dialog UID.
 */
using System.Collections.Generic;
using Il2CppInterop.Runtime;

namespace ForgeCore;

/// <summary>
/// The communications panel's own texts: one Category, many Texts and Dialogs.
/// </summary>
public static class Comms
{
    private static PUI_CommunicationMenu _menu;

    public static IReadOnlyList<CommsEntry> Entries()
    {
        var entries = new List<CommsEntry>();
        var table = Player.CommunicationMenuData.ProvideInstance();
        // If the table or its category list is missing, the result is an empty list, not null.
        if (table == null || table.m_categories == null) return entries;
        foreach (var category in table.m_categories)
        {
            // Null categories and categories with no dialog list are skipped, not treated as
            // errors.
            if (category == null || category.Dialogs == null) continue;
            foreach (var dialog in category.Dialogs)
                if (dialog != null) entries.Add(new CommsEntry(category.Title, dialog.Title, dialog.DialogUID));
        }

        return entries;
    }
}
