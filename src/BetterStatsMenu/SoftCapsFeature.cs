/*
 * Shows each capped stat's limit on the stats screen through a postfix on PlayerStatEntry.Set.
 * After the game writes a row, the value text gets a faded "/cap" appended, and it is tinted
 * towards red once the parsed number reaches the cap. Every call first restores the row's
 * remembered base colour, so a row that drops below its cap loses the tint. NormalColor and
 * ColorFor apply the same base-colour and threshold rule for callers that colour text themselves.
 * Both paths do nothing when BetterStatsMenuMod.SoftCaps is off, and RedTint sets how far the
 * blend goes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace BetterStatsMenu;

/// <summary>
/// Soft caps: some stats stop helping past a fixed value. The game gives no
/// hint that a cap exists, so show it -- the stat row reads "38<faded>/75" and
/// is tinted red once the cap is reached.
/// </summary>
internal static class SoftCapsFeature
{
    /// <summary>
    /// Blend target for capped values. Color.Lerp clamps the RedTint fraction, so 0 keeps the base
    /// colour and 1 gives exactly this red.
    /// </summary>
    private static readonly Color CapRed = new(1f, 0.42f, 0.38f);

    // built once, not per row per frame
    private static readonly Regex Number = new(@"[-+]?\d+(?:[.,]\d+)?", RegexOptions.Compiled);

    /// <summary>
    /// Stats missing from this table are never annotated or tinted.
    /// </summary>
    private static readonly Dictionary<StatType, int> Caps = new()
    {
        [StatType.Stamina]   = 25,
        [StatType.Endurance] = 80,
        [StatType.Power]     = 75,
        [StatType.Mana]      = 200,
    };

    // The base colour of each row's value text, captured the first time it is
    // seen, so the red tint can be undone when the value moves off the cap.
    private static readonly Dictionary<IntPtr, Color> OriginalColors = new();

    /// <summary>
    /// If the overload cannot be found or patched, the error is logged and rows keep the game's own
    /// text and colour.
    /// </summary>
    internal static void Install(Harmony harmony)
    {
        try
        {
            // Resolves the exact three-parameter overload; a null result becomes an exception so
            // the catch below reports it.
            var set = AccessTools.Method(typeof(PlayerStatEntry), nameof(PlayerStatEntry.Set),
                          new[] { typeof(StatType), typeof(string), typeof(Sprite) })
                      ?? throw new MissingMethodException("PlayerStatEntry.Set(StatType, string, Sprite) not found");
            harmony.Patch(set,
                postfix: new HarmonyMethod(typeof(SoftCapsFeature), nameof(SetPostfix)));
        }
        catch (Exception e)
        {
            BetterStatsMenuMod.Log.Error($"soft caps unavailable: {e.Message}");
        }
    }

    /// <summary>
    /// The base colour of a stat row's value text: the captured one if the row
    /// has been seen, else its current colour, else white.
    /// </summary>
    internal static Color NormalColor(TMP_Text text)
        => text != null && OriginalColors.TryGetValue(text.Pointer, out var c) ? c : text ? text.color : Color.white;

    /// <summary>
    /// The colour a stat row's value should read: the given base colour
    /// normally, blended towards the cap red once the stat has reached its cap.
    /// </summary>
    internal static Color ColorFor(StatType stat, string displayText, Color normal)
    {
        if (!BetterStatsMenuMod.SoftCaps.Value || !Caps.TryGetValue(stat, out var cap)) return normal;
        var m = Number.Match(displayText ?? "");
        if (!m.Success || !float.TryParse(m.Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var raw)) return normal;
        // The small margin counts a value a hair under the cap as reached: with Power capped at
        // 75, both 75 and 74.9995 tint, but 74.9 does not.
        return raw >= cap - 0.001f ? Color.Lerp(normal, CapRed, BetterStatsMenuMod.RedTint.Value) : normal;
    }

    private static void SetPostfix(PlayerStatEntry __instance, StatType statType, string displayText)
    {
        try
        {
            var text = __instance?.valueText;
            // A row without value text is skipped before any colour is recorded.
            if (text == null) return;

            // Keyed by the TMP pointer so each row keeps its own base colour.
            var ptr = text.Pointer;
            // The first colour seen for a row is kept for good, so a later tinted colour is never
            // mistaken for the base.
            if (!OriginalColors.TryGetValue(ptr, out var original)) OriginalColors[ptr] = original = text.color;
            text.color = original; // reset first: unblend the red if the value moved off the cap

            if (!BetterStatsMenuMod.SoftCaps.Value || !Caps.TryGetValue(statType, out var cap)) return;

            var m = Number.Match(displayText ?? "");
            // The comma becomes a dot so that "12,5" parses as 12.5 under the invariant culture.
            // Text with no number leaves the row with its base colour and no cap suffix.
            if (!m.Success || !float.TryParse(m.Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var raw)) return;

            // A percentage shows its sign on the cap too: "38%" becomes "38%<alpha=#99>/75%".
            var suffix = displayText.Contains('%') ? "%" : "";
            // The TextMeshPro alpha tag fades only the appended cap and leaves the value at full
            // opacity.
            text.text = $"{displayText}<alpha=#99>/{cap}{suffix}";

            if (raw >= cap - 0.001f)
                text.color = Color.Lerp(original, CapRed, BetterStatsMenuMod.RedTint.Value);
        }
        catch (Exception e) { BetterStatsMenuMod.Log.Warning($"stat entry: {e.Message}"); }
    }
}
