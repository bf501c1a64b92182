/*
 * Passes the mod's English UI strings through ModMenu's translator when it is loaded, and
 * otherwise returns them unchanged. Find locates the translator, binds its T method and Version
 * getter as delegates, and caches the result once it succeeds. Until then, every call to Find just
 * returns false inside the wait window. T, F and Version all go through Find and fall back to the
 * English text, or to 0, on any failure.
 */
using System;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Reaches ModMenu's translator through plain reflection, so this file compiles without ModMenu's
/// Lang.cs being available and still picks translations up once ModMenu ships it - and does
/// nothing, while changing no English text, when ModMenu isn't installed or is too old.
/// </summary>
internal static class Tr
{
    // The translator is looked up lazily, at most every five seconds, so load order doesn't matter.
    private static Func<string, string> _t;
    private static Func<int> _version;
    /// <summary>
    /// Starts at 0, so the very first call always tries, because unscaled time is never negative.
    /// </summary>
    private static float _nextLook;
    private static bool _found;

    private static bool Find()
    {
        if (_found) return true;
        float now = Time.unscaledTime;
        if (now < _nextLook) return false;
        // The next try is scheduled before this one runs, so a lookup that throws or finds nothing
        // still waits five seconds.
        _nextLook = now + 5f;
        try
        {
            // Find the translator by walking the loaded assemblies rather than resolving the type by name.
            Type lang = null;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                if (assembly.GetName().Name == "BrigadeModMenu") { lang = assembly.GetType("BrigadeModMenu.Lang"); break; }
            MethodInfo txt = lang?.GetMethod("T", BindingFlags.Public | BindingFlags.Static, null,
                new Type[] { typeof(string) }, null);
            MethodInfo ver = lang?.GetProperty("Version", BindingFlags.Public | BindingFlags.Static)?.GetGetMethod();
            // Both members are needed; if either is absent nothing is cached, and _found stays
            // false until a later try binds both.
            if (txt == null || ver == null) return false;
            _t = (Func<string, string>)Delegate.CreateDelegate(typeof(Func<string, string>), txt);
            _version = (Func<int>)Delegate.CreateDelegate(typeof(Func<int>), ver);
            _found = true;
        }
        catch { /* leave it dormant for this try */ }
        return _found;
    }

    public static string T(string english)
    {
        if (string.IsNullOrEmpty(english) || !Find()) return english;
        try { return _t(english); }
        catch { return english; }
    }

    /// <summary>Translated format string, falling back to the English pattern if `{0}` etc. no longer fits.</summary>
    public static string F(string englishPattern, params object[] args)
    {
        // If the translated pattern has broken braces or names an argument index that isn't
        // supplied, string.Format throws FormatException, and the English pattern is formatted
        // with the same arguments instead.
        try { return string.Format(T(englishPattern), args); }
        catch (FormatException) { return string.Format(englishPattern, args); }
    }

    /// <summary>Lang.Version, or 0 when ModMenu isn't installed / isn't new enough.</summary>
    public static int Version
    {
        get { if (!Find()) return 0; try { return _version(); } catch { return 0; } }
    }
}
