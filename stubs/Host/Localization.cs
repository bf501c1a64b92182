/*
 * Stand-in for Unity's Localization package: string tables by name (the game fills
 * "Localization_Strings" with its English strings), the string database that reads them, localized
 * strings, and LocalizeStringEvent, which writes its string into the text beside it when refreshed
 * while enabled. One locale, English.
 */
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;

namespace UnityEngine.Localization
{
    public class Locale : ScriptableObject { }

    public class LocalizedString
    {
        public TableReference TableReference;
        public TableEntryReference TableEntryReference;
        public string GetLocalizedString()
            => LocalizationSettings.StringDatabase.GetLocalizedString(TableReference, TableEntryReference);
    }
}

namespace UnityEngine.Localization.Tables
{
    public struct TableReference
    {
        public string TableCollectionName;
        public static implicit operator TableReference(string name) => new TableReference { TableCollectionName = name };
    }

    public struct TableEntryReference
    {
        public string Key;
        public static implicit operator TableEntryReference(string key) => new TableEntryReference { Key = key };
    }

    public class StringTableEntry
    {
        public string Key { get; }
        public string Value { get; set; }
        internal StringTableEntry(string key, string value) { Key = key; Value = value; }
    }

    public class StringTable : ScriptableObject
    {
        private readonly Dictionary<string, StringTableEntry> _entries = new();
        public StringTableEntry AddEntry(string key, string value) => _entries[key] = new StringTableEntry(key, value);
        public StringTableEntry GetEntry(string key) => key != null && _entries.TryGetValue(key, out var e) ? e : null;
    }
}

namespace UnityEngine.Localization.Settings
{
    public enum FallbackBehavior { UseProjectSettings, DontUseFallback, UseFallback }

    public class LocalizedStringDatabase
    {
        private readonly Dictionary<string, StringTable> _tables = new();

        /// <summary>The named table, made empty on first use.</summary>
        public StringTable GetTable(TableReference tableReference, Locale locale = null)
        {
            var name = tableReference.TableCollectionName ?? "";
            if (!_tables.TryGetValue(name, out var table)) _tables[name] = table = new StringTable { name = name };
            return table;
        }

        /// <summary>The entry's text with {0}-style arguments filled when given; null when missing.</summary>
        public string GetLocalizedString(TableReference tableReference, TableEntryReference tableEntryReference,
            Locale locale = null, FallbackBehavior fallbackBehavior = FallbackBehavior.UseProjectSettings,
            Il2CppReferenceArray<Il2CppSystem.Object> arguments = null)
        {
            var value = GetTable(tableReference, locale).GetEntry(tableEntryReference.Key)?.Value;
            if (value == null || arguments == null || arguments.Length == 0) return value;
            var args = new object[arguments.Length];
            for (int i = 0; i < args.Length; i++) args[i] = arguments[i];
            return string.Format(value, args);
        }
    }

    public static class LocalizationSettings
    {
        public static LocalizedStringDatabase StringDatabase { get; } = new LocalizedStringDatabase();
    }
}

namespace UnityEngine.Localization.Components
{
    public class LocalizeStringEvent : MonoBehaviour
    {
        public LocalizedString StringReference = new LocalizedString();

        /// <summary>Writes the string into the text on this object, when enabled.</summary>
        public void RefreshString()
        {
            if (!enabled) return;
            var text = GetComponent<TMPro.TMP_Text>();
            var value = StringReference.GetLocalizedString();
            if (text != null && value != null) text.text = value;
        }
    }
}
