/*
 * Stores the notifier's per-user settings in EditorPrefs, which are shared across projects on the
 * same machine. Each read goes straight to EditorPrefs, so there is no in-memory copy to go stale.
 */
using UnityEditor;
using UnityEngine;

namespace FenneDex.AvatarRecoveryUpdater
{
    /// <summary>Per-user settings for the update notifier.</summary>
    internal static class UpdaterUserSettings
    {
        private const string StartupCheckEnabledKey = "FenneDex.AvatarRecoveryUpdater.StartupCheckEnabled";
        private const string LanguageKey = "FenneDex.AvatarRecoveryUpdater.Language";

        internal static bool StartupCheckEnabled
        {
            // If no value is stored, the automatic startup check is enabled.
            get => EditorPrefs.GetBool(StartupCheckEnabledKey, true);
            set => EditorPrefs.SetBool(StartupCheckEnabledKey, value);
        }

        internal static UpdaterLanguage Language
        {
            get
            {
                // With no stored choice, a Japanese system language gives Japanese and any other
                // system language gives English.
                UpdaterLanguage fallback = Application.systemLanguage == SystemLanguage.Japanese
                    ? UpdaterLanguage.Japanese
                    : UpdaterLanguage.English;
                int language = EditorPrefs.GetInt(LanguageKey, (int)fallback);
                // Any stored number other than English's value reads back as Japanese.
                return language == (int)UpdaterLanguage.English
                    ? UpdaterLanguage.English
                    : UpdaterLanguage.Japanese;
            }
            set => EditorPrefs.SetInt(LanguageKey, (int)value);
        }
    }
}
