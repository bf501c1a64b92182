/*
 * Extension methods that pass MelonLoader entries to Page.Entry through entry.Raw. A null entry or
 * category leaves the page unchanged, and labels default to the display name. Category hides its
 * category from Menu and then adds each non-hidden entry.
 */
using System;
using MelonLoader;

namespace BrigadeModMenu.Legacy;

public static class ModMenuCompat
{
    public static Page Entry(this Page page, MelonPreferences_Entry entry, Func<string> label = null)
    {
        if (entry == null)
            return page;
        return page.Entry(entry.Raw, label ?? new Func<string>(() => entry.DisplayName));
    }

    public static Page Category(this Page page, MelonPreferences_Category category)
    {
        if (category == null)
            return page;
        Menu.HideCategory(category.Identifier);
        foreach (MelonPreferences_Entry e in category.Entries)
        {
            if (e != null && !e.IsHidden)
                page.Entry(e.Raw, new Func<string>(() => e.DisplayName));
        }
        return page;
    }
}
