/*
 * Adds two menu commands: one starts a manual update check through UpdaterRuntime, the other opens
 * the settings window. The gap between their priorities, 1 and 20, orders them and places a
 * separator between them.
 */
using UnityEditor;

namespace FenneDex.AvatarRecoveryUpdater
{
    /// <summary>Registers the Updater's own entry under the common FenneDex menu.</summary>
    internal static class UpdaterMenu
    {
        private const string CheckMenuPath = "Tools/FenneDex/AvatarRecovery Update Notifier/Check Now";
        private const string SettingsMenuPath = "Tools/FenneDex/AvatarRecovery Update Notifier/Settings";

        [MenuItem(CheckMenuPath, false, 1)]
        private static void CheckForUpdates()
        {
            // A manual trigger makes UpdaterRuntime show start feedback and, later, a dialog or
            // window for every outcome.
            UpdaterRuntime.StartCheck(UpdateCheckTrigger.Manual);
        }

        [MenuItem(SettingsMenuPath, false, 20)]
        private static void OpenSettings()
        {
            UpdaterSettingsWindow.Open();
        }
    }
}
