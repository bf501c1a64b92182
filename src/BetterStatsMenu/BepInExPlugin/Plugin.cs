/*
 * Hands BepInEx's Load over to MelonCompat.Start, with the plugin GUID as the Harmony id. Start
 * then injects and adds Runner, whose Update drives the mod's per-frame callbacks.
 */
using System;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using MelonLoader;
using MelonLoader.Preferences;
using UnityEngine;

namespace BetterStatsMenu.BepInExPlugin;

/// <summary>
/// The BepInEx entry point: starts the Melon-shaped mod through the compat
/// layer, with the plugin's GUID as its Harmony id. BrigadeModMenu is an
/// optional dependency.
/// </summary>
[BepInPlugin(Guid, "Better Stats Menu", "2.2.0")]
[BepInDependency("BrigadeModMenu", BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BasePlugin
{
    public const string Guid = "SpellBrigade.BetterStatsMenu";

    public override void Load() =>
        MelonCompat.Start<BetterStatsMenuMod, Runner>(this, Guid);
}

/// <summary>Pumps the mod's update event from Unity's Update.</summary>
public class Runner : MonoBehaviour
{
    /// <summary>
    /// An IL2CPP-injected component needs this pointer constructor so native code can create its
    /// managed wrapper.
    /// </summary>
    public Runner(IntPtr ptr) : base(ptr) { }
    private void Update() => MelonCompat.Update();
}
