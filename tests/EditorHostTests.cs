using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FenneDex.AvatarRecoveryUpdater.Tests
{
    /// <summary>
    /// The jobs as a user runs them: stubs/start.sh with the editor host and the update server
    /// stand-ins, typed commands in and printed text out.
    /// </summary>
    public sealed class EditorHostTests : IDisposable
    {
        private const string Menu = "menu Tools/FenneDex/AvatarRecovery Update Notifier/";
        private const string UpdateWindow = "== AvatarRecovery の更新 ==";
        private readonly string _work = Directory.CreateTempSubdirectory("updater-host-").FullName;

        public void Dispose()
        {
            Directory.Delete(_work, true);
        }

        [Fact]
        public void CheckNowShowsTheNewerReleaseAndItsButtonsWork()
        {
            var output = Start(
                "",
                Menu + "Check Now", "wait 1.5", "click 更新手順を開く",
                Menu + "Check Now", "wait 1.5", "wait 3", "click 今回は閉じる");

            Assert.Contains(UpdateWindow + "\n新しいバージョンが公開されています。\n導入済みバージョン  1.2.0\n最新バージョン  1.3.0", output);
            Assert.Contains("[OpenURL] " + UpdaterConstants.UpdateGuideUrl, output);
            Assert.Equal(2, Regex.Matches(output, "== AvatarRecovery の更新 \\(closed\\) ==").Count);
            var state = JObject.Parse(File.ReadAllText(Path.Combine(_work, "project", "Library", "AvatarRecoveryUpdateNotifier", "state.json")));
            var nextCheck = DateTime.Parse((string)state["nextAutomaticCheckUtc"]).ToUniversalTime();
            var lastSuccess = DateTime.Parse((string)state["lastSuccessfulCheckUtc"]).ToUniversalTime();
            Assert.True(nextCheck >= lastSuccess.AddHours(24).AddSeconds(2), $"{nextCheck:O} after {lastSuccess:O}");
        }

        [Theory]
        [InlineData("--installed 1.3.0", "[Dialog] 最新バージョンです\n導入済みの AvatarRecovery 1.3.0 は最新バージョンです。")]
        [InlineData("--not-installed", "[Dialog] AvatarRecovery が見つかりません")]
        [InlineData(
            "--server-down",
            "[Warning] [AvatarRecovery Updater] 手動更新確認に失敗しました: 更新情報の取得に失敗しました。 Cannot connect",
            "[Dialog] 更新確認に失敗しました")]
        public void CheckNowTellsWhenThereIsNoUpdateToShow(string options, params string[] expected)
        {
            var output = Start(options, Menu + "Check Now", "wait 1.5");

            Assert.All(expected, text => Assert.Contains(text, output));
            Assert.DoesNotContain(UpdateWindow, output);
        }

        [Fact]
        public void SettingsAreKeptInEditorPrefsAndTheWindowsFollowTheLanguage()
        {
            var output = Start("", Menu + "Settings", "toggle Unity起動後に自動確認する", "popup 表示言語 英語");

            Assert.Contains("[ ] Unity起動後に自動確認する\n表示言語: 日本語", output);
            Assert.Contains("== AvatarRecovery Updater Settings ==", output);

            output = Start("", Menu + "Settings", Menu + "Check Now", "wait 1.5");

            Assert.Contains("[ ] Check automatically after Unity starts\nLanguage: English", output);
            Assert.Contains("== AvatarRecovery Update ==\nA new version is available.\nInstalled version  1.2.0", output);
        }

        [Fact]
        public void TheAutomaticCheckAfterStartShowsTheWindowOncePerSession()
        {
            var output = Start("", "wait 6.5", "click 今回は閉じる", "reload", "wait 6.5");

            Assert.Single(Regex.Matches(output, UpdateWindow));
            Assert.True(output.IndexOf(UpdateWindow) < output.IndexOf("> click"));
        }

        [Fact]
        public void TheAutomaticCheckDoesNotRunWhenTurnedOff()
        {
            var output = Start("", Menu + "Settings", "toggle Unity起動後に自動確認する", "wait 6.5");

            Assert.DoesNotContain(UpdateWindow, output);
        }

        [Fact]
        public void ACompileClosesTheUpdateWindowAndItShowsAgainAfterTheReload()
        {
            var output = Start("", Menu + "Check Now", "wait 1.5", "compile", "wait 1");

            var afterCompile = output.Substring(output.IndexOf("> compile"));
            Assert.Contains("== AvatarRecovery の更新 (closed) ==", afterCompile);
            Assert.Contains(UpdateWindow + "\n新しいバージョンが公開されています。", afterCompile);
        }

        [Fact]
        public void ACheckNowDuringPlayModeKeepsTheDeferredUpdateWindowForAfterStop()
        {
            var output = Start("", Menu + "Check Now", "wait 1.5", "play", Menu + "Check Now", "stop", "wait 0.5");

            var afterStop = output.Substring(output.IndexOf("> stop"));
            Assert.Contains(UpdateWindow + "\n新しいバージョンが公開されています。", afterStop);
            Assert.DoesNotContain("[Dialog]", afterStop);
        }

        /// <summary>Runs the start script on this test's work folder and returns what it printed.</summary>
        private string Start(string options, params string[] commands)
        {
            var start = new ProcessStartInfo("bash")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            foreach (var argument in new[] { Path.Combine(Repository.Root, "stubs", "start.sh"), "--no-build", "--work", _work }
                .Concat(options.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                .Concat(new[] { "--", "--language", "Japanese" }))
            {
                start.ArgumentList.Add(argument);
            }
            using var process = Process.Start(start)!;
            process.StandardInput.Write(string.Join("\n", commands.Append("quit")) + "\n");
            process.StandardInput.Close();
            var output = process.StandardOutput.ReadToEndAsync();
            Assert.True(process.WaitForExit(60000), "the editor host did not end");
            return output.Result.Replace("\r\n", "\n");
        }
    }
}
