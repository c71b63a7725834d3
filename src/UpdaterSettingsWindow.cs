/*
 * Shows a small fixed-size utility window that edits the two UpdaterUserSettings values: the
 * automatic startup check and the display language. OnGUI writes a setting only when its own
 * change check reports a user edit. After a language change it rebuilds the window title, which
 * Select does not refresh by itself. The window draws its text through UpdaterLocalization, so the
 * new language appears on the next repaint.
 */
using UnityEditor;
using UnityEngine;

namespace FenneDex.AvatarRecoveryUpdater
{
    /// <summary>Small settings window invoked by the Updater's own menu command.</summary>
    internal sealed class UpdaterSettingsWindow : EditorWindow
    {
        private const float WindowWidth = 440f;
        private const float WindowHeight = 190f;
        private const float ContentPadding = 14f;

        internal static void Open()
        {
            // Passing true opens a utility window. GetWindow reuses an existing instance, so
            // repeated menu use focuses a single window.
            UpdaterSettingsWindow window = GetWindow<UpdaterSettingsWindow>(true);
            window.titleContent = new GUIContent(UpdaterLocalization.SettingsTitle);
            window.minSize = new Vector2(WindowWidth, WindowHeight);
            window.maxSize = new Vector2(WindowWidth, WindowHeight);
            window.Show();
        }

        private void OnGUI()
        {
            EditorGUILayout.BeginVertical();
            GUILayout.Space(ContentPadding);
            EditorGUILayout.LabelField(
                UpdaterLocalization.SettingsDescription,
                EditorStyles.wordWrappedLabel);

            GUILayout.Space(12f);
            // Each control has its own change check, so editing one setting never writes the
            // other.
            EditorGUI.BeginChangeCheck();
            bool startupCheckEnabled = EditorGUILayout.Toggle(
                UpdaterLocalization.StartupCheckLabel,
                UpdaterUserSettings.StartupCheckEnabled);
            if (EditorGUI.EndChangeCheck())
            {
                UpdaterUserSettings.StartupCheckEnabled = startupCheckEnabled;
            }

            EditorGUI.BeginChangeCheck();
            // The popup index follows the enum values, with Japanese listed first and English
            // second.
            int selectedLanguage = EditorGUILayout.Popup(
                UpdaterLocalization.LanguageLabel,
                (int)UpdaterUserSettings.Language,
                new[]
                {
                    UpdaterLocalization.JapaneseLabel,
                    UpdaterLocalization.EnglishLabel
                });
            if (EditorGUI.EndChangeCheck())
            {
                // Only the English index maps to English; any other index becomes Japanese.
                UpdaterUserSettings.Language = selectedLanguage == (int)UpdaterLanguage.English
                    ? UpdaterLanguage.English
                    : UpdaterLanguage.Japanese;
                // The title was assigned as a fixed GUIContent, so it is rebuilt here in the new
                // language. Repaint then redraws the labels.
                titleContent = new GUIContent(UpdaterLocalization.SettingsTitle);
                Repaint();
            }

            GUILayout.Space(ContentPadding);
            EditorGUILayout.LabelField(
                UpdaterLocalization.PrivacyNote,
                EditorStyles.wordWrappedMiniLabel);
            GUILayout.FlexibleSpace();
            EditorGUILayout.EndVertical();
        }
    }
}
