/*
 * Maps Melon logging calls onto a BepInEx ManualLogSource: Msg goes to info and Warning and Error
 * to their own levels. The format overload expands its text with string.Format first, and the
 * exception overload puts the exception on a new line after the text.
 */
using BepInEx.Logging;

namespace MelonLoader;

/// <summary>
/// MelonLogger.Instance: wraps the plugin's log source behind the Melon
/// logging methods the mod uses.
/// </summary>
public static class MelonLogger
{
    public sealed class Instance
    {
        private readonly ManualLogSource _log;
        public Instance(ManualLogSource log) => _log = log;
        public void Msg(string text) => _log.LogInfo(text);
        public void Msg(object value) => _log.LogInfo(value);
        /// <summary>
        /// string.Format throws when the format string refers to more arguments than were given.
        /// </summary>
        public void Msg(string format, params object[] args) => _log.LogInfo(string.Format(format, args));
        public void Warning(string text) => _log.LogWarning(text);
        public void Warning(object value) => _log.LogWarning(value);
        public void Error(string text) => _log.LogError(text);
        public void Error(object value) => _log.LogError(value);
        public void Error(string text, System.Exception e) => _log.LogError($"{text}\n{e}");
    }
}
