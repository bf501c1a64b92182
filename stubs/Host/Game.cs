/*
 * Stand-in for the game's own types (global namespace, as the game declares them): the stats
 * overlay (shower, navigator, player and spells panels, stat rows, spell entries, the next-page
 * prompt), the pause menu's spell stat rows and augment entry, players with their stats, spells,
 * augments, scrolls, name and portrait, the store state, and the game's input handlers. The
 * host's part is the Game class at the end: it loads a mission with the overlay laid out, adds
 * players, and loads the pause menu. Only what the mod reads and what the host needs to drive it.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppSystem.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Localization.Components;
using UnityEngine.Localization.Settings;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public enum StatType
{
    Damage, CastSpeed, SpellSize, Range, ProjectileSpeed, Duration, TickRate, ProjectileCount,
    CriticalChance, CriticalDamage, Power, Stamina, Endurance, Mana,
}
public enum StatPanelType { PlayerStats, SpellStats }
public enum SpellType { Fireball, FrostNova, ChainLightning, ArcaneOrb }
public enum SpellVariant { SplitShot, Piercing, Homing, Burning, Ricochet }
public enum StatCalculationType { AddPercent, AddFlat }
public enum ArtifactType { ScrollOfFury, ScrollOfHaste, ScrollOfWarding }
public enum InputDeviceType { KeyboardMouse, Gamepad }
public enum ButtonPromptActionType { r1, l1 }

/// <summary>The game's number formats, as its panels write them.</summary>
internal static class GameFormat
{
    internal static string Spell(StatType type, float v) => type switch
    {
        StatType.Damage => v.ToString("#,0", CultureInfo.InvariantCulture),
        StatType.CastSpeed => v.ToString("0.##", CultureInfo.InvariantCulture) + "/s",
        StatType.SpellSize or StatType.ProjectileSpeed or StatType.CriticalDamage => (v * 100f).ToString("0", CultureInfo.InvariantCulture) + "%",
        StatType.CriticalChance => (v * 100f).ToString("0.#", CultureInfo.InvariantCulture) + "%",
        StatType.Range => v.ToString("0.#", CultureInfo.InvariantCulture) + "m",
        StatType.Duration or StatType.TickRate => v.ToString("0.##", CultureInfo.InvariantCulture) + "s",
        _ => v.ToString("0", CultureInfo.InvariantCulture),
    };

    internal static string Player(StatType type, float v) => type is StatType.Endurance or StatType.CriticalChance or StatType.Damage or StatType.CastSpeed
        ? v.ToString("0.#", CultureInfo.InvariantCulture) + "%"
        : v.ToString("0.#", CultureInfo.InvariantCulture);

    internal static string Text(string key)
        => LocalizationSettings.StringDatabase.GetLocalizedString("Localization_Strings", key) ?? key;
}

// ---- players, their stats, spells and scrolls -----------------------------------------------------

/// <summary>One spell's stats: starting values and what upgrades added to each.</summary>
public class SpellAttributes
{
    private readonly System.Collections.Generic.Dictionary<StatType, float> _base = new(), _upgrades = new();
    public SpellType Spell { get; }
    public readonly System.Collections.Generic.Dictionary<SpellVariant, int> Augments = new();

    public SpellAttributes(SpellType spell) => Spell = spell;

    /// <summary>Host side: a stat's starting value and the upgrades' sum (percent points or flat).</summary>
    public SpellAttributes With(StatType type, float start, float upgrades = 0f)
    { _base[type] = start; _upgrades[type] = upgrades; return this; }

    public SpellAttributes Augment(SpellVariant variant, int stacks) { Augments[variant] = stacks; return this; }

    public System.Collections.Generic.IEnumerable<StatType> Stats => _base.Keys;
    public float GetSumOfNonStartingModifiers(StatType type) => _upgrades.TryGetValue(type, out var v) ? v : 0f;

    public StatCalculationType GetStatCalculationType(SpellType spell, StatType type)
        => type is StatType.ProjectileCount or StatType.Duration or StatType.Range ? StatCalculationType.AddFlat : StatCalculationType.AddPercent;

    public float GetValue(StatType type)
    {
        if (!_base.TryGetValue(type, out var start)) return 0f;
        float up = GetSumOfNonStartingModifiers(type);
        return GetStatCalculationType(Spell, type) == StatCalculationType.AddFlat ? start + up : start * (1f + up / 100f);
    }

    /// <summary>Damage per hit, times projectiles, times casts per second.</summary>
    public float Dps => GetValue(StatType.Damage) * Math.Max(1f, GetValue(StatType.ProjectileCount)) * GetValue(StatType.CastSpeed);
}

public class CachedStat
{
    public StatType StatType;
    public float Value;
}

public class CachedSpellStat
{
    public SpellType Spell;
    public float Dps;
    public List<CachedStat> Stats = new();
    public Dictionary<SpellVariant, int> StacksPerVariant = new();
}

public interface IPlayerStats
{
    List<CachedSpellStat> CreateCachedSpellStats();
    /// <summary>Each stat's text as the stats panel shows it.</summary>
    Dictionary<StatType, string> GetPlayerStats();
    Dictionary<SpellType, SpellAttributes> GetEquippedSpellStats();
}

public class PlayerStats : IPlayerStats
{
    public readonly System.Collections.Generic.Dictionary<StatType, float> Values = new();
    public readonly System.Collections.Generic.List<SpellAttributes> Spells = new();

    public PlayerStats Set(StatType type, float value) { Values[type] = value; return this; }
    public PlayerStats AddSpell(SpellAttributes spell) { Spells.Add(spell); return this; }

    public List<CachedSpellStat> CreateCachedSpellStats()
    {
        var list = new List<CachedSpellStat>();
        foreach (var spell in Spells)
        {
            var cached = new CachedSpellStat { Spell = spell.Spell, Dps = spell.Dps };
            foreach (var type in spell.Stats) cached.Stats.Add(new CachedStat { StatType = type, Value = spell.GetValue(type) });
            foreach (var (variant, stacks) in spell.Augments) cached.StacksPerVariant.Add(variant, stacks);
            list.Add(cached);
        }
        return list;
    }

    public Dictionary<StatType, string> GetPlayerStats()
    {
        // Every player has a value for every row of the stats panel: 0 where the host set none.
        var texts = new Dictionary<StatType, string>();
        foreach (var type in Game.PlayerRows)
        {
            Values.TryGetValue(type, out var value);
            texts[type] = GameFormat.Player(type, value);
        }
        return texts;
    }

    public Dictionary<SpellType, SpellAttributes> GetEquippedSpellStats()
    {
        var spells = new Dictionary<SpellType, SpellAttributes>();
        foreach (var spell in Spells) spells[spell.Spell] = spell;
        return spells;
    }
}

public class CachedArtifactStat
{
    public ArtifactType Artifact;
    public string ArtifactName, ArtifactDescription;
    public Sprite ArtifactIcon;
    public List<float> ArtifactParameters = new();
    public float Stacks;
}

public class PlayerArtifacts
{
    private readonly System.Collections.Generic.List<CachedArtifactStat> _items = new();

    /// <summary>Host side: a scroll with its stacks and the numbers its description fills in.</summary>
    public PlayerArtifacts Add(ArtifactType type, float stacks, params float[] parameters)
    {
        var key = "artifact_" + type.ToString().ToLowerInvariant();
        var stat = new CachedArtifactStat
        {
            Artifact = type, ArtifactName = key + "_name", ArtifactDescription = key + "_desc",
            ArtifactIcon = Game.SpriteNamed("icon_" + type.ToString().ToLowerInvariant()), Stacks = stacks,
        };
        foreach (var p in parameters) stat.ArtifactParameters.Add(p);
        _items.Add(stat);
        return this;
    }

    public List<CachedArtifactStat> CreateCachedArtifactStats() => new List<CachedArtifactStat>(_items);
}

/// <summary>Formats a scroll's parameter for its description; null when there is no such parameter.</summary>
public static class ParameterFormatter
{
    public static string Format(List<float> values, int index)
        => values != null && index >= 0 && index < values.Count ? values[index].ToString("0.#", CultureInfo.InvariantCulture) : null;
}

public class GameplayPlayerIdentity : MonoBehaviour
{
    public bool IsOwner;
    public ulong OwnerClientId;
    public string DisplayName;
    public Sprite WizardPortrait;
    public PlayerStats Stats = new PlayerStats();
    public PlayerArtifacts Artifacts = new PlayerArtifacts();
    public string GetDisplayName() => DisplayName;
}

public class StoreItemData { public string TitleEntry; }

public static class StoreItemDataRepository
{
    public static StoreItemData Get(SpellType spell, SpellVariant variant)
        => new StoreItemData { TitleEntry = "augment_" + variant.ToString().ToLowerInvariant() };
}

public class NetworkSingleton<T> : MonoBehaviour where T : MonoBehaviour
{
    public static T Instance => UnityEngine.Object.FindObjectOfType<T>();
}

public class SingletonPersistent<T> : MonoBehaviour where T : MonoBehaviour
{
    public static T Instance => UnityEngine.Object.FindObjectOfType<T>();
}

public class StoreManager : NetworkSingleton<StoreManager>
{
    public bool IsShopPanelActive { get; set; }
    public bool IsExitingStore { get; set; }
}

public class StorePanel : MonoBehaviour { }

public class UINavigator : SingletonPersistent<UINavigator>
{
    public InputDeviceType CurrentInputDeviceType;
}

// ---- the stats overlay ---------------------------------------------------------------------------

public class StatPanel : MonoBehaviour
{
    public StatPanelType statPanelType;
}

/// <summary>A stat row: Image, Stat_Text and Value_Text.</summary>
public class PlayerStatEntry : MonoBehaviour
{
    public StatType statType;
    public Image statIcon;
    public TMP_Text valueText;

    public StatType GetStat() => statType;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Set(StatType statType, string displayText, Sprite icon)
    {
        this.statType = statType;
        if (valueText != null) valueText.text = displayText;
        if (statIcon != null) statIcon.sprite = icon;
    }
}

public class StatPanel_Player : StatPanel
{
    /// <summary>Writes each row that has a stat in the list; the others keep their text.</summary>
    public void Set(Dictionary<StatType, string> stats)
    {
        foreach (var entry in GetComponentsInChildren<PlayerStatEntry>(true))
            if (stats.TryGetValue(entry.GetStat(), out var text))
                entry.Set(entry.GetStat(), text, entry.statIcon != null ? entry.statIcon.sprite : null);
    }
}

/// <summary>One spell: its name, then rows DPS, Damage and Time, each with Title and Value_Text.</summary>
public class SpellStatsEntry : MonoBehaviour
{
    public SpellType spellType;
    public TMP_Text spellName;

    public void Set(SpellType spell, SpellAttributes attributes)
    {
        spellType = spell;
        spellName.text = GameFormat.Text("spell_" + spell.ToString().ToLowerInvariant());
        Value("DPS", attributes.Dps.ToString("#,0", CultureInfo.InvariantCulture));
        Value("Damage", GameFormat.Spell(StatType.Damage, attributes.GetValue(StatType.Damage)));
        float speed = attributes.GetValue(StatType.CastSpeed);
        Value("Time", speed > 0f ? (1f / speed).ToString("0.##", CultureInfo.InvariantCulture) + "s" : "-");
    }

    private void Value(string row, string text)
    {
        var value = transform.Find(row + "/Value_Text")?.GetComponent<TMP_Text>();
        if (value != null) value.text = text;
    }
}

public class StatPanel_Spells : StatPanel
{
    /// <summary>The entries, in order, wherever they are in the hierarchy.</summary>
    public System.Collections.Generic.List<SpellStatsEntry> spellEntries = new();
    public Dictionary<SpellType, SpellAttributes> spellStats;

    /// <summary>One entry per equipped spell in order; entries left over hide.</summary>
    public void Set(Dictionary<SpellType, SpellAttributes> spells)
    {
        spellStats = spells;
        var list = spells.ToList();
        for (int i = 0; i < spellEntries.Count; i++)
        {
            spellEntries[i].gameObject.SetActive(i < list.Count);
            if (i < list.Count) spellEntries[i].Set(list[i].Key, list[i].Value);
        }
    }
}

public class ButtonPrompt : MonoBehaviour
{
    public InputAction action;
}

public class ButtonPromptUpdater : MonoBehaviour
{
    public ButtonPromptActionType actionType;
    public Image icon;

    public void UpdateIcon(InputDeviceType device)
    {
        if (icon != null) icon.sprite = Game.SpriteNamed($"prompt_{actionType}_{device}".ToLowerInvariant());
    }
}

public class StatPanelsNavigator : MonoBehaviour
{
    public List<StatPanel> statPanels = new();
    public StatPanel currentPanel;
    public LocalizeStringEvent panelTitleLocalizer;
    public ButtonPrompt nextPrompt;

    /// <summary>Shows this panel alone and titles the overlay from its type.</summary>
    public void ShowPanel(StatPanel panel)
    {
        foreach (var p in statPanels)
            if (p != null) p.gameObject.SetActive(p == panel);
        panel.gameObject.SetActive(true);
        currentPanel = panel;
        panelTitleLocalizer.StringReference.TableEntryReference =
            panel.statPanelType == StatPanelType.SpellStats ? "ui_stats_title_spells" : "ui_stats_title_player";
        panelTitleLocalizer.RefreshString();
    }

    public void Next()
    {
        if (statPanels.Count == 0) return;
        int at = 0;
        for (int i = 0; i < statPanels.Count; i++) if (statPanels[i] == currentPanel) at = i;
        ShowPanel(statPanels[(at + 1) % statPanels.Count]);
    }
}

public class StatPanelShower : MonoBehaviour
{
    public StatPanelsNavigator navigator;
    public StatPanel_Spells spellStatsPanel;
    public StatPanel_Player playerStatsPanel;
    public CanvasGroup canvasGroup;
    public IPlayerStats playerStats;
    public bool userWantsToSeeStats;

    public bool IsShown => canvasGroup.alpha > 0.01f;

    /// <summary>Fills both panels from the player's stats and shows the first page.</summary>
    public void ShowStats()
    {
        if (playerStats != null)
        {
            playerStatsPanel.Set(playerStats.GetPlayerStats());
            spellStatsPanel.Set(playerStats.GetEquippedSpellStats());
        }
        if (navigator.statPanels.Count > 0) navigator.ShowPanel(navigator.statPanels[0]);
        canvasGroup.alpha = 1f;
    }

    public void HideStats() => canvasGroup.alpha = 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowStats(InputAction.CallbackContext context) { userWantsToSeeStats = true; ShowStats(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HideStats(InputAction.CallbackContext context) { userWantsToSeeStats = false; HideStats(); }
}

// ---- the pause menu --------------------------------------------------------------------------------

public class BaseSpellStatEntry : MonoBehaviour
{
    public StatType statType;
    public Image statIcon;
    public TMP_Text statTitle, statValue;
    public void SetStatValue(float value) => statValue.text = GameFormat.Spell(statType, value);
}

public class SpellVariantEntry : MonoBehaviour { }

// ---- the host's part ------------------------------------------------------------------------------

/// <summary>What the host calls to set the game up: a mission with its overlay, players, the pause menu.</summary>
public static class Game
{
    public static readonly StatType[] PlayerRows =
        { StatType.Damage, StatType.CastSpeed, StatType.CriticalChance, StatType.Power, StatType.Stamina, StatType.Endurance, StatType.Mana };
    public static readonly StatType[] SpellRows =
    {
        StatType.Damage, StatType.CastSpeed, StatType.SpellSize, StatType.Range, StatType.ProjectileSpeed,
        StatType.Duration, StatType.TickRate, StatType.ProjectileCount, StatType.CriticalChance, StatType.CriticalDamage,
    };

    private static readonly (string key, string text)[] Strings =
    {
        ("ui_stats_title_player", "Your Stats"), ("ui_stats_title_spells", "Spell Stats"),
        ("stat_damage", "Damage"), ("stat_castspeed", "Cast Speed"), ("stat_spellsize", "Spell Size"), ("stat_range", "Range"),
        ("stat_projectilespeed", "Projectile Speed"), ("stat_duration", "Duration"), ("stat_tickrate", "Tick Rate"),
        ("stat_projectilecount", "Projectiles"), ("stat_criticalchance", "Critical Chance"), ("stat_criticaldamage", "Critical Damage"),
        ("stat_power", "Power"), ("stat_stamina", "Stamina"), ("stat_endurance", "Endurance"), ("stat_mana", "Mana"),
        ("spell_fireball", "Fireball"), ("spell_frostnova", "Frost Nova"), ("spell_chainlightning", "Chain Lightning"), ("spell_arcaneorb", "Arcane Orb"),
        ("augment_splitshot", "Split Shot"), ("augment_piercing", "Piercing"), ("augment_homing", "Homing"),
        ("augment_burning", "Burning"), ("augment_ricochet", "Ricochet"),
        ("spell_row_dps", "DPS"), ("spell_row_damage", "Damage"), ("spell_row_time", "Time"),
        ("artifact_scrolloffury_name", "Scroll of Fury"), ("artifact_scrolloffury_desc", "Deal {0}% more damage."),
        ("artifact_scrollofhaste_name", "Scroll of Haste"),
        ("artifact_scrollofhaste_desc", "Cast {Parameter1:0.#}% faster for {Parameter0} seconds after a kill."),
        ("artifact_scrollofwarding_name", "Scroll of Warding"),
        ("artifact_scrollofwarding_desc", "Block a hit every {0} seconds, up to {Parameter2} charges."),
    };

    public static StatPanelShower Shower { get; private set; }

    /// <summary>A sprite asset by name, made on first use.</summary>
    public static Sprite SpriteNamed(string name)
        => Resources.FindObjectsOfTypeAll<Sprite>().FirstOrDefault(s => s.name == name) ?? new Sprite(name);

    private static string Key(StatType type) => "stat_" + type.ToString().ToLowerInvariant();

    private static RectTransform Node(string name, Transform parent, float y = 0f, float width = 600f, float height = 40f)
    {
        var rt = (RectTransform)new GameObject(name).transform;
        rt.SetParent(parent, false);
        rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
        rt.anchoredPosition = new Vector2(0f, y);
        rt.sizeDelta = new Vector2(width, height);
        return rt;
    }

    private static TMP_Text Text(string name, Transform parent, string key = null, float x = 0f, float width = 360f, float height = 40f)
    {
        var rt = Node(name, parent, 0f, width, height);
        rt.anchoredPosition = new Vector2(x, 0f);
        var text = rt.gameObject.AddComponent<TextMeshProUGUI>();
        text.fontStyle = FontStyles.UpperCase;
        if (key != null)
        {
            var localizer = rt.gameObject.AddComponent<LocalizeStringEvent>();
            localizer.StringReference.TableReference = "Localization_Strings";
            localizer.StringReference.TableEntryReference = key;
            localizer.RefreshString();
        }
        return text;
    }

    /// <summary>
    /// Loads the mission scene with the stats overlay laid out (hidden), the game's controls with
    /// their handlers, and the store. Players come after, with AddPlayer.
    /// </summary>
    public static StatPanelShower LoadMission()
    {
        var table = LocalizationSettings.StringDatabase.GetTable("Localization_Strings");
        foreach (var (key, text) in Strings) table.AddEntry(key, text);
        SceneManager.LoadScene("Mission", 2, LoadSceneMode.Single);

        var root = Node("StatsOverlay", null, 0f, 1920f, 1500f);
        var shower = root.gameObject.AddComponent<StatPanelShower>();
        shower.canvasGroup = root.gameObject.AddComponent<CanvasGroup>();
        shower.canvasGroup.alpha = 0f;
        var navigator = shower.navigator = root.gameObject.AddComponent<StatPanelsNavigator>();
        navigator.panelTitleLocalizer = Text("Title", root, "ui_stats_title_player", 0f, 900f, 80f).GetComponent<LocalizeStringEvent>();

        var panels = Node("Panels", root, -120f, 900f, 1300f);
        var player = shower.playerStatsPanel = Node("PlayerStats", panels, 0f, 900f, 1300f).gameObject.AddComponent<StatPanel_Player>();
        player.gameObject.AddComponent<VerticalLayoutGroup>();
        for (int i = 0; i < PlayerRows.Length; i++)
        {
            var type = PlayerRows[i];
            var row = Node("Stat_" + type, player.transform, -i * 72f, 900f, 72f);
            var entry = row.gameObject.AddComponent<PlayerStatEntry>();
            entry.statType = type;
            entry.statIcon = Node("Image", row, 0f, 64f, 64f).gameObject.AddComponent<Image>();
            entry.statIcon.sprite = SpriteNamed("icon_" + Key(type));
            Text("Stat_Text", row, Key(type), 80f, 500f, 72f);
            entry.valueText = Text("Value_Text", row, null, 700f, 200f, 72f);
        }

        var spells = shower.spellStatsPanel = Node("SpellStats", panels, 0f, 900f, 1300f).gameObject.AddComponent<StatPanel_Spells>();
        spells.statPanelType = StatPanelType.SpellStats;
        for (int i = 0; i < 4; i++)
        {
            // The entry ends one line step below its Time row.
            var rt = Node("SpellStatsEntry_" + i, spells.transform, -i * 260f, 900f, 220f);
            var entry = rt.gameObject.AddComponent<SpellStatsEntry>();
            entry.spellName = Text("Spell_Name", rt, null, 0f, 600f, 60f);
            string[] rows = { "DPS", "Damage", "Time" };
            for (int r = 0; r < rows.Length; r++)
            {
                var line = Node(rows[r], rt, -60f - r * 40f, 900f, 40f);
                Text("Title", line, "spell_row_" + rows[r].ToLowerInvariant(), 0f, 360f, 40f);
                Text("Value_Text", line, null, 600f, 280f, 40f);
            }
            spells.spellEntries.Add(entry);
            rt.gameObject.SetActive(false);
        }
        spells.gameObject.SetActive(false);
        navigator.statPanels.Add(player);
        navigator.statPanels.Add(spells);
        navigator.currentPanel = player;

        var controls = new InputActionAsset { name = "GameControls" };
        var show = controls.AddAction("Gameplay/ShowStats", "<Keyboard>/leftShift", "<Gamepad>/leftShoulder");
        var next = controls.AddAction("UI/NextStatCategory", "<Keyboard>/e", "<Gamepad>/rightShoulder");
        controls.AddAction("UI/PreviousStatCategory", "<Keyboard>/q", "<Gamepad>/leftShoulder");
        controls.Enable();
        show.performed += shower.ShowStats;
        show.canceled += shower.HideStats;
        next.performed += _ => { if (shower.IsShown) navigator.Next(); };

        var prompts = Node("Prompts", root, -1420f, 900f, 80f);
        var prompt = Node("NextPrompt", prompts, 0f, 100f, 80f);
        prompt.anchorMin = prompt.anchorMax = prompt.pivot = new Vector2(1f, 0.5f);
        prompt.anchoredPosition = new Vector2(-20f, 0f);
        navigator.nextPrompt = prompt.gameObject.AddComponent<ButtonPrompt>();
        navigator.nextPrompt.action = next;
        var updater = prompt.gameObject.AddComponent<ButtonPromptUpdater>();
        updater.actionType = ButtonPromptActionType.r1;
        updater.icon = Node("Icon", prompt, 0f, 80f, 80f).gameObject.AddComponent<Image>();
        updater.UpdateIcon(InputDeviceType.KeyboardMouse);
        prompt.gameObject.AddComponent<Button>().onClick.AddListener((Action)navigator.Next);

        new GameObject("StoreManager").AddComponent<StoreManager>();
        new GameObject("UINavigator").AddComponent<UINavigator>();
        SpriteNamed("ui_stroke");
        SpriteNamed("ui_stroke_glow");
        return Shower = shower;
    }

    /// <summary>A player in the mission; the owner's stats are the ones the overlay shows.</summary>
    public static GameplayPlayerIdentity AddPlayer(string name, ulong clientId, bool isOwner)
    {
        var id = new GameObject("Player_" + name).AddComponent<GameplayPlayerIdentity>();
        id.DisplayName = name;
        id.OwnerClientId = clientId;
        id.IsOwner = isOwner;
        id.WizardPortrait = SpriteNamed("portrait_" + name.ToLowerInvariant());
        if (isOwner && Shower != null) Shower.playerStats = id.Stats;
        return id;
    }

    /// <summary>Loads the pause menu beside the mission: its spell stat rows, hidden until paused.</summary>
    public static void LoadPauseMenu()
    {
        SceneManager.LoadScene("PauseMenu", 3, LoadSceneMode.Additive);
        var root = Node("PauseMenu", null);
        root.gameObject.SetActive(false);
        var list = Node("SpellStats", root);
        for (int i = 0; i < SpellRows.Length; i++)
        {
            var type = SpellRows[i];
            var row = Node("SpellStat_" + type, list, -i * 40f);
            var entry = row.gameObject.AddComponent<BaseSpellStatEntry>();
            entry.statType = type;
            entry.statIcon = Node("Icon", row, 0f, 36f, 36f).gameObject.AddComponent<Image>();
            entry.statIcon.sprite = SpriteNamed("icon_spell_" + Key(type));
            entry.statTitle = Text("Title", row, Key(type), 46f);
            entry.statValue = Text("Value", row, null, 420f, 160f);
        }
        var variant = Node("SpellVariantEntry", root).gameObject.AddComponent<SpellVariantEntry>();
        Node("Frame", variant.transform, 0f, 40f, 40f).gameObject.AddComponent<Image>().sprite = SpriteNamed("ui_panel_frame");
        Node("Variant_Icon", variant.transform, 0f, 36f, 36f).gameObject.AddComponent<Image>().sprite = SpriteNamed("icon_augment");
    }
}
