/*
 * Rebuilds the MelonLoader pieces the mod touches on top of BepInEx. Start stores the config file,
 * builds the mod with a logger and a Harmony instance, patches the mod's assembly, calls
 * OnInitializeMelon, hooks scene events and finally injects the runner. On the first Update the
 * runner fires late initialisation once, and then OnUpdate on every frame. Preferences create
 * categories and entries bound into that same config file, so Start must have set Config before
 * any CreateEntry call. Entry change events are driven by the config's SettingChanged and fire
 * only when the value really differs.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using MelonLoader.Preferences;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace MelonLoader;

/// <summary>
/// The subset of MelonLoader's API the mod uses (MelonInfo,
/// MelonOptionalDependencies, HarmonyInstance, LoggerInstance), the scene and
/// update events, and MelonPreferences backed by the plugin's BepInEx config file.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly)]
public sealed class MelonInfoAttribute : Attribute
{
    /// <summary>
    /// The attribute constructors discard their arguments; they exist so that assembly-level Melon
    /// attributes still compile.
    /// </summary>
    public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
    { }
}

[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
public sealed class MelonGameAttribute : Attribute
{
    public MelonGameAttribute(string developer = null, string name = null) { }
}

[AttributeUsage(AttributeTargets.Assembly)]
public sealed class MelonOptionalDependenciesAttribute : Attribute
{
    public MelonOptionalDependenciesAttribute(params string[] names) { }
}

public abstract class MelonBase
{
    public MelonLogger.Instance LoggerInstance { get; internal set; }
    public HarmonyLib.Harmony HarmonyInstance { get; internal set; }

    /// <summary>By name (the author is ignored); on this host, the loaded plugin's info.</summary>
    public static object FindMelon(string name, string author)
    {
        try
        {
            // Returns the PluginInfo, not a mod object. Matches the plugin name
            // case-insensitively, requires a loaded instance, and turns any exception from the
            // chainloader into null.
            foreach (var (_, info) in IL2CPPChainloader.Instance.Plugins)
                if (info?.Metadata != null
                    && string.Equals(info.Metadata.Name, name, StringComparison.OrdinalIgnoreCase)
                    && info.Instance != null)
                    return info;
        }
        catch { }
        return null;
    }
}

public abstract class MelonMod : MelonBase
{
    /// <summary>
    /// All callbacks default to doing nothing, so a mod overrides only those it needs.
    /// </summary>
    public virtual void OnInitializeMelon() { }
    public virtual void OnLateInitializeMelon() { }
    public virtual void OnUpdate() { }
    public virtual void OnLateUpdate() { }
    public virtual void OnFixedUpdate() { }
    public virtual void OnGUI() { }
    public virtual void OnApplicationQuit() { }
    public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
    public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }
    public virtual void OnSceneWasUnloaded(int buildIndex, string sceneName) { }
}

public static class MelonCompat
{
    /// <summary>
    /// Stays null until Start runs. Save and LoadFromFile tolerate that, but CreateEntry needs it
    /// set.
    /// </summary>
    internal static BepInEx.Configuration.ConfigFile Config;
    private static MelonMod _mod;
    /// <summary>
    /// Ensures OnLateInitializeMelon runs once, on the first frame after Start.
    /// </summary>
    private static bool _lateInit;

    /// <summary>
    /// Called from the plugin's Load: constructs the mod, wires its logger and
    /// Harmony id, patches, and adds the runner MonoBehaviour (TRunner, pumping
    /// us from its Update).
    /// </summary>
    public static void Start<TMod, TRunner>(BepInEx.Unity.IL2CPP.BasePlugin plugin, string harmonyId)
        where TMod : MelonMod, new()
        where TRunner : MonoBehaviour
    {
        // Assigned before the mod is built, so preferences created in its constructor or in
        // OnInitializeMelon can bind.
        Config = plugin.Config;
        var mod = new TMod();
        mod.LoggerInstance = new MelonLogger.Instance(plugin.Log);
        mod.HarmonyInstance = new HarmonyLib.Harmony(harmonyId);
        _mod = mod;

        // Patch the mod's own assembly.
        try { _mod.HarmonyInstance.PatchAll(typeof(TMod).Assembly); }
        catch (Exception e) { plugin.Log.LogError($"Harmony patches: {e}"); }

        _mod.OnInitializeMelon();
        HookScenes();

        // The managed type must be registered with IL2CPP before AddComponent can create it.
        ClassInjector.RegisterTypeInIl2Cpp<TRunner>();
        plugin.AddComponent<TRunner>();
    }

    private static void HookScenes()
    {
        // ConvertDelegate wraps the managed Action as an IL2CPP UnityAction that the native event
        // can hold.
        SceneManager.sceneLoaded += DelegateSupport.ConvertDelegate<UnityAction<Scene, LoadSceneMode>>(
            new Action<Scene, LoadSceneMode>(OnSceneLoaded));
        SceneManager.sceneUnloaded += DelegateSupport.ConvertDelegate<UnityAction<Scene>>(
            new Action<Scene>(OnSceneUnloaded));
    }

    private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // Loaded and initialized fire back to back, each guarded, so a throw in one still lets the
        // other run.
        Guard(() => _mod.OnSceneWasLoaded(scene.buildIndex, scene.name));
        Guard(() => _mod.OnSceneWasInitialized(scene.buildIndex, scene.name));
    }

    private static void OnSceneUnloaded(Scene scene)
    {
        Guard(() => _mod.OnSceneWasUnloaded(scene.buildIndex, scene.name));
    }

    public static void Update()
    {
        if (_mod == null) return;
        // The flag is set before the call, so a late init that throws is logged once and never
        // retried. OnUpdate is not guarded, so its exceptions reach Runner.Update.
        if (!_lateInit) { _lateInit = true; Guard(_mod.OnLateInitializeMelon); }
        _mod.OnUpdate();
    }

    /// <summary>
    /// The null-conditional calls make these no-ops before Start.
    /// </summary>
    public static void LateUpdate() => _mod?.OnLateUpdate();
    public static void FixedUpdate() => _mod?.OnFixedUpdate();
    public static void OnGUI() => _mod?.OnGUI();
    public static void Quit() => _mod?.OnApplicationQuit();

    /// <summary>
    /// Logs through the mod's logger, so it relies on Start having set _mod.
    /// </summary>
    private static void Guard(Action a)
    {
        try { a(); }
        catch (Exception e) { _mod.LoggerInstance.Error(e.ToString()); }
    }
}

public static class MelonPreferences
{
    /// <summary>
    /// Process-wide and keyed by the exact identifier.
    /// </summary>
    private static readonly Dictionary<string, MelonPreferences_Category> Categories = new();

    public static MelonPreferences_Category CreateCategory(
        string identifier, string displayName = null, bool is_hidden = false, bool is_inlined = false)
    {
        // A repeated identifier returns the first category, and the new display name and hidden
        // flag are ignored.
        if (!Categories.TryGetValue(identifier, out var cat))
            Categories[identifier] = cat = new MelonPreferences_Category(identifier, displayName ?? identifier) { IsHidden = is_hidden };
        return cat;
    }

    public static MelonPreferences_Category GetCategory(string identifier)
        => Categories.TryGetValue(identifier, out var c) ? c : null;

    public static void Save() => MelonCompat.Config?.Save();
}

public sealed class MelonPreferences_Category
{
    public string Identifier { get; }
    public string DisplayName { get; }
    public bool IsHidden { get; internal set; }
    public readonly List<MelonPreferences_Entry> Entries = new();

    internal MelonPreferences_Category(string identifier, string displayName)
    { Identifier = identifier; DisplayName = displayName; }

    public MelonPreferences_Entry<T> CreateEntry<T>(
        string identifier, T default_value, string display_name = null, string description = null,
        bool is_hidden = false, bool dont_save_default = false, ValueValidator validator = null,
        string oldIdentifier = null)
    {
        // Passed as the description's tags so a settings UI can read the display name, category
        // and position; an entry is hidden if either it or its category is hidden.
        var attrs = new ConfigurationManagerAttributes
        {
            DispName = display_name ?? identifier,
            Browsable = !is_hidden && !IsHidden,
            // definition order = Entries.Count at bind time
            Order = -Entries.Count,
            Category = DisplayName,
        };
        // Gives null when the validator is absent or built for another type, and the setting is
        // then unconstrained.
        var acceptable = validator?.ToAcceptable(typeof(T));
        // The category identifier becomes the config section and the entry identifier the key.
        var cfg = MelonCompat.Config.Bind(Identifier, identifier, default_value,
            new BepInEx.Configuration.ConfigDescription(description ?? "", acceptable, attrs));
        var entry = new MelonPreferences_Entry<T>(this, cfg, identifier, display_name ?? identifier, description, is_hidden);
        Entries.Add(entry);
        return entry;
    }

    /// <summary>
    /// Exact, case-sensitive match, returning the first entry or null. The generic form also
    /// returns null when T differs from the entry's type.
    /// </summary>
    public MelonPreferences_Entry GetEntry(string identifier)
        => Entries.Find(e => e.Identifier == identifier);

    public MelonPreferences_Entry<T> GetEntry<T>(string identifier)
        => GetEntry(identifier) as MelonPreferences_Entry<T>;

    public bool HasEntry(string identifier) => GetEntry(identifier) != null;

    /// <summary>
    /// Saves or reloads the whole config file, not just this category.
    /// </summary>
    public void SaveToFile(bool printmsg = true) => MelonCompat.Config?.Save();
    public void LoadFromFile(bool printmsg = true) => MelonCompat.Config?.Reload();
}

public abstract class MelonPreferences_Entry
{
    public abstract BepInEx.Configuration.ConfigEntryBase Raw { get; }
    public abstract object BoxedValue { get; set; }
    public abstract void ResetToDefault();
    public MelonPreferences_Category Category { get; protected set; }
    public string Identifier { get; protected set; }
    public string DisplayName { get; protected set; }
    public string Description { get; protected set; }
    public bool IsHidden { get; protected set; }
    /// <summary>
    /// Receives the same old and new values as the typed event, boxed.
    /// </summary>
    public readonly MelonEvent<object, object> OnEntryValueChangedUntyped = new();
}

public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
{
    private readonly BepInEx.Configuration.ConfigEntry<T> _cfg;
    private T _last;
    public readonly MelonEvent<T, T> OnValueChanged;

    internal MelonPreferences_Entry(
        MelonPreferences_Category category, BepInEx.Configuration.ConfigEntry<T> cfg,
        string identifier, string displayName, string description, bool hidden)
    {
        Category = category; _cfg = cfg;
        Identifier = identifier; DisplayName = displayName; Description = description; IsHidden = hidden;
        // Both fields point to one event object, so handlers added through either name fire
        // together. The field initializer has already run at this point, so the reference is not
        // null.
        OnValueChanged = OnEntryValueChanged;
        // Seeded with the current value, so the first change is compared against what was loaded.
        _last = cfg.Value;
        cfg.SettingChanged += OnSettingChanged;
    }

    public readonly MelonEvent<T, T> OnEntryValueChanged = new();

    private void OnSettingChanged(object sender, EventArgs e)
    {
        var old = _last;
        _last = _cfg.Value;
        // Setting the same value again raises no events; for example 5 to 5 is ignored, while 5 to
        // 6 fires (5, 6).
        if (EqualityComparer<T>.Default.Equals(old, _last)) return;
        OnEntryValueChanged.Invoke(old, _last);
        OnEntryValueChangedUntyped.Invoke(old, _last);
    }

    /// <summary>
    /// The setter only writes the config entry; change events arrive through SettingChanged.
    /// </summary>
    public T Value { get => _cfg.Value; set => _cfg.Value = value; }
    public T DefaultValue => (T)_cfg.DefaultValue;
    public override BepInEx.Configuration.ConfigEntryBase Raw => _cfg;
    public override object BoxedValue { get => _cfg.BoxedValue; set => _cfg.BoxedValue = value; }
    /// <summary>
    /// Goes through the config's Value setter, so a reset that changes the value raises the change
    /// events.
    /// </summary>
    public override void ResetToDefault() => _cfg.Value = DefaultValue;
}

/// <summary>
/// A list of (old, new) handlers: Subscribe, Unsubscribe, Invoke. Priority and
/// one-shot flags are accepted but ignored; a throwing handler is logged and
/// the rest still run.
/// </summary>
public sealed class MelonEvent<T1, T2>
{
    private readonly List<Action<T1, T2>> _handlers = new();
    public void Subscribe(Action<T1, T2> handler, int priority = 0, bool unsubscribeOnFirstInvocation = false)
        => _handlers.Add(handler);
    public void Unsubscribe(Action<T1, T2> handler) => _handlers.Remove(handler);
    internal void Invoke(T1 a, T2 b)
    {
        // Iterates over a copy, so handlers may subscribe or unsubscribe during the call. Failures
        // go to Unity's log, not the mod's logger.
        foreach (var h in _handlers.ToArray())
        {
            try { h(a, b); }
            catch (Exception e) { UnityEngine.Debug.LogError(e.ToString()); }
        }
    }
}

/// <summary>Display metadata attached to each config entry's tags.</summary>
public sealed class ConfigurationManagerAttributes
{
    public string DispName;
    /// <summary>
    /// The nullable fields stay null when unset, which leaves the option unset rather than false or
    /// zero.
    /// </summary>
    public bool? Browsable;
    public int? Order;
    public string Category;
}
