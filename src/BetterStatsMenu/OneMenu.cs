/*
 * Patches the game's StatPanelShower ShowStats and HideStats handlers, each looked up by name with
 * a single CallbackContext parameter, with a prefix that stops them running while Pages.ExtraOpen
 * is true. Each handler is patched on its own, so if one can't be found, the other is still
 * patched and a warning is logged.
 */
using System;
using HarmonyLib;
using MelonLoader;
using UnityEngine.InputSystem;

namespace BetterStatsMenu
{
    // While one of the extra menus is open, the game's own stats key handlers are skipped, so only one stats
    // panel shows at a time.
    internal static class OneMenu
    {
        internal static void Install(HarmonyLib.Harmony harmony)
        {
            try
            {
                var single = new[] { typeof(InputAction.CallbackContext) };
                var show = AccessTools.Method(typeof(StatPanelShower), "ShowStats", single);
                var hide = AccessTools.Method(typeof(StatPanelShower), "HideStats", single);
                // Skip takes no parameters, which Harmony accepts for a prefix; the handler's
                // argument is simply not read.
                var skip = new HarmonyMethod(typeof(OneMenu), nameof(Skip));
                if (show != null) harmony.Patch(show, prefix: skip);
                if (hide != null) harmony.Patch(hide, prefix: skip);
                if (show == null || hide == null)
                    BetterStatsMenuMod.Log.Warning("one menu at a time: the game's stats key handlers weren't found");
            }
            catch (Exception e) { BetterStatsMenuMod.Log.Warning("one menu at a time: " + e.Message); }
        }

        // Prefix: returning false skips the game's handler while an extra menu is open.
        private static bool Skip() => !Pages.ExtraOpen;
    }
}
