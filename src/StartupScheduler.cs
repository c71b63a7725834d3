/*
 * Runs at most one automatic update check per Editor domain load. The InitializeOnLoad static
 * constructor defers setup to delayCall, which resumes any pending manual result. If startup
 * checks are enabled and the Editor is not in batch mode, it then starts polling
 * EditorApplication.update. Each tick waits for the first attempt time, retries every second while
 * the environment probe reports the Editor busy, then unsubscribes and starts the check. Quitting
 * or an assembly reload shuts everything down once, and the probe's quitting flag blocks later
 * checks.
 */
using System;
using UnityEditor;

namespace FenneDex.AvatarRecoveryUpdater
{
    /// <summary>Unity Editor環境を扱います。</summary>
    internal sealed class UnityEditorEnvironmentProbe : IUpdateEnvironmentProbe
    {
        /// <summary>
        /// There is one shared instance, so the flag set by MarkQuitting is the same one that
        /// StartupScheduler's Environment field reads.
        /// </summary>
        private static readonly UnityEditorEnvironmentProbe SharedInstance =
            new UnityEditorEnvironmentProbe();

        /// <summary>
        /// Set by MarkQuitting and never cleared in this class.
        /// </summary>
        private bool _isQuitting;

        private UnityEditorEnvironmentProbe()
        {
        }

        internal static UnityEditorEnvironmentProbe Instance
        {
            get { return SharedInstance; }
        }

        public bool IsBatchMode
        {
            get { return UnityEngine.Application.isBatchMode; }
        }

        public bool IsCompiling
        {
            get { return EditorApplication.isCompiling; }
        }

        public bool IsUpdating
        {
            get { return EditorApplication.isUpdating; }
        }

        public bool IsPlayingOrWillChangePlaymode
        {
            get { return EditorApplication.isPlayingOrWillChangePlaymode; }
        }

        public bool IsQuitting
        {
            get { return _isQuitting; }
        }

        public bool CanStartCheck
        {
            get
            {
                // Any one of these five conditions makes Tick postpone the attempt by
                // RetryDelaySeconds rather than cancel it.
                return !IsBatchMode &&
                    !IsCompiling &&
                    !IsUpdating &&
                    !IsPlayingOrWillChangePlaymode &&
                    !IsQuitting;
            }
        }

        internal void MarkQuitting()
        {
            _isQuitting = true;
        }
    }

    /// <summary>Unity Editorのアップデータクロックを扱います。</summary>
    internal sealed class UnityUpdateClock : IUpdateClock
    {
        public DateTime UtcNow
        {
            get { return DateTime.UtcNow; }
        }

        public double TimeSinceStartup
        {
            // Seconds since the Editor started; the scheduler measures its delays with this value,
            // not with UtcNow.
            get { return EditorApplication.timeSinceStartup; }
        }
    }

    /// <summary>
    /// Editor起動後5秒から自動確認を試み、コンパイル中や再生モード中などは
    /// 1秒間隔で再試行します。完了後は依存するイベント購読を解除し、定期ポーリングを持ちません。
    /// </summary>
    [InitializeOnLoad]
    internal static class StartupScheduler
    {
        private const double InitialDelaySeconds = 5.0;
        private const double RetryDelaySeconds = 1.0;

        private static readonly IUpdateClock Clock = new UnityUpdateClock();
        private static readonly IUpdateEnvironmentProbe Environment =
            UnityEditorEnvironmentProbe.Instance;

        /// <summary>
        /// Tick runs only while this is true. StopScheduling clears it both after the check starts
        /// and on shutdown.
        /// </summary>
        private static bool _scheduled;
        /// <summary>
        /// Once set, Shutdown returns early on later calls and BeginScheduling does nothing
        /// further.
        /// </summary>
        private static bool _shuttingDown;
        /// <summary>
        /// An absolute time in TimeSinceStartup seconds.
        /// </summary>
        private static double _nextAttemptTime;

        static StartupScheduler()
        {
            // These subscriptions are made on every domain load, and Shutdown removes them.
            EditorApplication.delayCall += BeginScheduling;
            AssemblyReloadEvents.beforeAssemblyReload += OnBeforeAssemblyReload;
            EditorApplication.quitting += OnQuitting;
        }

        private static void BeginScheduling()
        {
            EditorApplication.delayCall -= BeginScheduling;
            // The pending manual result is resumed even when startup checks are disabled or the
            // Editor is in batch mode.
            UpdaterRuntime.ResumePendingManualResult();
            if (_shuttingDown || Environment.IsBatchMode ||
                !UpdaterUserSettings.StartupCheckEnabled)
            {
                return;
            }

            _scheduled = true;
            // Example: if BeginScheduling runs at TimeSinceStartup 12.0, the first attempt is due
            // at 17.0.
            _nextAttemptTime = Clock.TimeSinceStartup + InitialDelaySeconds;
            // Removing before adding keeps a single Tick subscription even if this method runs
            // more than once.
            EditorApplication.update -= Tick;
            EditorApplication.update += Tick;
        }

        private static void Tick()
        {
            if (!_scheduled || _shuttingDown)
            {
                StopScheduling();
                return;
            }
            // The setting is read on every tick, so turning startup checks off before the attempt
            // cancels it.
            if (!UpdaterUserSettings.StartupCheckEnabled)
            {
                StopScheduling();
                return;
            }

            double now = Clock.TimeSinceStartup;
            if (now < _nextAttemptTime)
            {
                return;
            }

            if (!Environment.CanStartCheck)
            {
                // If the Editor is busy at 17.2, the next attempt moves to 18.2. Retries continue
                // with no limit until the probe allows a check or scheduling stops.
                _nextAttemptTime = now + RetryDelaySeconds;
                return;
            }

            // Unsubscribing before StartCheck means no later tick can start a second check, even
            // if StartCheck throws.
            StopScheduling();
            UpdaterRuntime.StartCheck(UpdateCheckTrigger.Automatic);
        }

        private static void OnQuitting()
        {
            UnityEditorEnvironmentProbe.Instance.MarkQuitting();
            // Quitting passes false, so an interrupted manual result is not kept. A reload passes
            // true instead.
            Shutdown(preserveInterruptedManualResult: false);
        }

        private static void OnBeforeAssemblyReload()
        {
            Shutdown(preserveInterruptedManualResult: true);
        }

        private static void Shutdown(bool preserveInterruptedManualResult)
        {
            // Both quitting and a reload can arrive; only the first call does the work.
            if (_shuttingDown)
            {
                return;
            }
            _shuttingDown = true;
            EditorApplication.delayCall -= BeginScheduling;
            StopScheduling();
            UpdaterRuntime.Shutdown(preserveInterruptedManualResult);
            AssemblyReloadEvents.beforeAssemblyReload -= OnBeforeAssemblyReload;
            EditorApplication.quitting -= OnQuitting;
        }

        private static void StopScheduling()
        {
            _scheduled = false;
            EditorApplication.update -= Tick;
        }
    }
}
