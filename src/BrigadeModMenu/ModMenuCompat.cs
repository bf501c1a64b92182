/*
 * Extension helpers that add MelonLoader preference entries to a ModMenu Page by their raw entry,
 * labelling each with its display name unless a label is given. Both return the same page so calls
 * chain, and a null entry or category adds nothing.
 */
using MelonLoader;

namespace BrigadeModMenu
{
    /// <summary>Shortcuts for making ModMenu settings pages out of one or many melon preference categories.</summary>
    public static class ModMenuCompat
    {
        /// <summary>Add one preference entry to a page, using the entry's own name as the default label.</summary>
        public static Page Entry(this Page page, MelonPreferences_Entry entry, System.Func<string> label = null)
        {
            return entry == null ? page : page.Entry(entry.Raw, label ?? (() => entry.DisplayName));
        }

        /// <summary>
        /// Add a whole preference category to a page and hide its mods-screen listing. Entries marked
        /// IsHidden are left out.
        /// </summary>
        public static Page Category(this Page page, MelonPreferences_Category category)
        {
            if (category == null) return page;
            // The category is hidden before the loop, so it leaves the mods screen even when every
            // one of its entries is hidden.
            Menu.HideCategory(category.Identifier);
            foreach (var entry in category.Entries)
                if (entry != null && !entry.IsHidden)
                    page.Entry(entry.Raw, () => entry.DisplayName);
            return page;
        }
    }
}
