/*
 * Holds every user-facing string of the update notifier as a pair: Japanese first, English second.
 * Each property calls Select on every read, so the text follows the current
 * UpdaterUserSettings.Language without caching. Because of this, a language change shows up the
 * next time a window draws or a dialog is built. Titles already assigned to a window keep their
 * old text until that window reassigns them. The values are plain text; no behaviour depends on
 * their wording.
 */
using System;
using UnityEditor;
using UnityEngine;

namespace FenneDex.AvatarRecoveryUpdater
{
    /// <summary>Central UI text for the update notifier.</summary>
    internal static class UpdaterLocalization
    {
        /// <summary>
        /// These are expression-bodied properties, so each access runs Select again against the
        /// current language setting.
        /// </summary>
        internal static string SettingsTitle => Select(
            "AvatarRecovery Updater 設定",
            "AvatarRecovery Updater Settings");
        internal static string SettingsDescription => Select(
            "AvatarRecovery の更新確認と通知表示を設定します。",
            "Configure AvatarRecovery update checks and notifications.");
        internal static string StartupCheckLabel => Select(
            "Unity起動後に自動確認する",
            "Check automatically after Unity starts");
        internal static string LanguageLabel => Select("表示言語", "Language");
        internal static string JapaneseLabel => Select("日本語", "Japanese");
        internal static string EnglishLabel => Select("英語", "English");
        /// <summary>
        /// This text is shown under the settings in UpdaterSettingsWindow. It only describes the
        /// check schedule; it does not control it.
        /// </summary>
        internal static string PrivacyNote => Select(
            "自動確認は AvatarRecovery 導入済みの場合だけ行います。成功後は24時間抑止し、失敗時は既存の抑止を短縮せず30分後以降に再試行します。",
            "Automatic checks run only when AvatarRecovery is installed. A successful check is suppressed for 24 hours; failures retry after 30 minutes without shortening an existing suppression.");
        /// <summary>
        /// ShowModal reads this when it creates the window. An open window keeps the title it got
        /// at that moment.
        /// </summary>
        internal static string NotificationTitle => Select("AvatarRecovery の更新", "AvatarRecovery Update");
        internal static string UpdateAvailableHeading =>
            Select("新しいバージョンが公開されています。", "A new version is available.");
        internal static string InstalledVersionLabel => Select("導入済みバージョン", "Installed version");
        internal static string LatestVersionLabel => Select("最新バージョン", "Latest version");
        /// <summary>
        /// This is the explanation the update window draws above its two buttons.
        /// </summary>
        internal static string ManualUpdateOnlyMessage => Select(
            "この通知ツールは自動更新に対応していません。更新手順を開き、VCC または ALCOM から手動で更新してください。",
            "This notifier does not support automatic updates. Open the update guide, then update manually with VCC or ALCOM.");
        internal static string OpenUpdateGuideButton => Select("更新手順を開く", "Open Update Guide");
        internal static string CloseForNowButton => Select("今回は閉じる", "Close for Now");
        internal static string CheckStartedTitle => Select("更新を確認中", "Checking for Updates");
        internal static string CheckStartedMessage => Select(
            "AvatarRecovery の最新バージョンを確認しています。完了すると結果を表示します。",
            "Checking for the latest AvatarRecovery version. The result will be shown when complete.");
        /// <summary>
        /// UpdaterRuntime shows this only when a manual check could not start because one was
        /// already running before and is still running after the request.
        /// </summary>
        internal static string AlreadyCheckingMessage => Select(
            "更新確認はすでに実行中です。完了すると結果を表示します。",
            "An update check is already running. The result will be shown when complete.");
        internal static string NotInstalledTitle => Select("AvatarRecovery が見つかりません", "AvatarRecovery Not Found");
        internal static string NotInstalledMessage => Select(
            "このプロジェクトには AvatarRecovery が導入されていません。通信は行いませんでした。",
            "AvatarRecovery is not installed in this project. No network request was made.");
        internal static string UpToDateTitle => Select("最新バージョンです", "AvatarRecovery Is Up to Date");

        /// <summary>
        /// The version is inserted as given; for example, "1.2.0" reads "Installed AvatarRecovery
        /// 1.2.0 is the latest version." A null version leaves a gap.
        /// </summary>
        internal static string UpToDateMessage(string installedVersion) => Select(
            $"導入済みの AvatarRecovery {installedVersion} は最新バージョンです。",
            $"Installed AvatarRecovery {installedVersion} is the latest version.");

        internal static string CheckFailedTitle => Select("更新確認に失敗しました", "Update Check Failed");
        /// <summary>
        /// Failure and refused-reservation dialogs share this generic text. The specific cause goes
        /// only to the Console.
        /// </summary>
        internal static string CheckFailedMessage => Select(
            "AvatarRecovery の更新情報を確認できませんでした。ネットワーク接続を確認し、少し待ってから再試行してください。技術的な詳細はUnity Consoleに記録されています。",
            "Could not check AvatarRecovery update information. Check the network connection and try again shortly. Technical details were written to the Unity Console.");
        /// <summary>
        /// This is used for the manual Skipped result.
        /// </summary>
        internal static string UnsafeEnvironmentMessage => Select(
            "コンパイル、更新処理、Play Modeへの移行、またはUnity終了処理中のため確認を開始できません。少し待ってから再試行してください。",
            "The check cannot start while Unity is compiling, updating, changing Play Mode, or quitting. Try again shortly.");
        internal static string InvalidInstalledVersionMessage => Select(
            "導入済みバージョンを判定できませんでした。",
            "The installed version could not be interpreted.");

        /// <summary>
        /// Only an explicit English setting selects English; every other value gives the Japanese
        /// text.
        /// </summary>
        private static string Select(string japanese, string english) =>
            UpdaterUserSettings.Language == UpdaterLanguage.English ? english : japanese;
    }
}
