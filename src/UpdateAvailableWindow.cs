/*
 * Shows a fixed-size modal notice that compares the installed and latest versions, then reports
 * how it was closed through one of two caller callbacks. ShowModal fills in the window and opens
 * it. OnEnable hooks assembly reload, compilation start, play mode changes, editor quit and a
 * per-frame poll, and OnDisable removes those hooks again. A user close (Escape or either button)
 * ends in the dismissed callback, an editor transition ends in the deferred callback, and editor
 * shutdown runs neither. Every close path shares the _callbackInvoked flag, so at most one
 * callback runs per window.
 */
using System;
using UnityEditor;
using UnityEditor.Compilation;
using UnityEngine;

namespace FenneDex.AvatarRecoveryUpdater
{
    /// <summary>Fixed-layout notification used both at load and after a manual check.</summary>
    internal sealed class UpdateAvailableWindow : EditorWindow
    {
        /// <summary>
        /// These values are used as both the minimum and maximum size, which fixes the window at
        /// 460 by 250.
        /// </summary>
        private const float WindowWidth = 460f;
        private const float WindowHeight = 250f;
        private const float ContentPadding = 14f;
        private const float ButtonHeight = 30f;
        /// <summary>
        /// These hold the text for the two version rows. ShowModal replaces a null version with
        /// "-", so the rows never draw an empty value.
        /// </summary>
        private string? _installedVersion;
        private string? _latestVersion;
        /// <summary>
        /// At most one of these runs. InvokeCallbackOnce clears both fields before it invokes
        /// either one.
        /// </summary>
        private Action? _onDismissed;
        private Action? _onDeferred;
        /// <summary>
        /// The close helpers set these flags before calling Close, so OnDisable can tell why the
        /// window went away. The shutdown flag takes priority over the transition flag.
        /// </summary>
        private bool _closedForEditorTransition;
        private bool _closedForEditorShutdown;
        /// <summary>
        /// This flag is set by the first InvokeCallbackOnce call, whether that call came from a
        /// close helper or from OnDisable. Any later call does nothing.
        /// </summary>
        private bool _callbackInvoked;

        /// <summary>
        /// Any result that is not UpdateAvailable is ignored, so the window opens only for an
        /// actual update.
        /// </summary>
        internal static void ShowModal(UpdateCheckResult result, Action? onDismissed, Action? onDeferred)
        {
            if (result == null || result.Status != UpdateCheckStatus.UpdateAvailable) return;

            UpdateAvailableWindow window = CreateInstance<UpdateAvailableWindow>();
            window.titleContent = new GUIContent(UpdaterLocalization.NotificationTitle);
            window._installedVersion = result.InstalledVersion ?? "-";
            window._latestVersion = result.LatestVersion ?? "-";
            window._onDismissed = onDismissed;
            window._onDeferred = onDeferred;
            window.minSize = new Vector2(WindowWidth, WindowHeight);
            window.maxSize = new Vector2(WindowWidth, WindowHeight);
            // The window is shown as a modal utility window. Its events are subscribed in
            // OnEnable, which runs when the instance is created.
            window.ShowModalUtility();
        }

        /// <summary>
        /// These subscriptions let the window close itself before a reload, compilation or play
        /// mode change leaves a modal window blocking the editor.
        /// </summary>
        private void OnEnable()
        {
            AssemblyReloadEvents.beforeAssemblyReload += CloseForEditorTransition;
            CompilationPipeline.compilationStarted += OnCompilationStarted;
            EditorApplication.playModeStateChanged += OnPlayModeStateChanged;
            EditorApplication.quitting += CloseForEditorShutdown;
            // Polling is solely a safety close in case the editor becomes unsafe without an event.
            EditorApplication.update += CloseIfEditorBecomesUnsafe;
        }

        /// <summary>
        /// The hooks are removed before any callback is dispatched, so a callback that starts
        /// editor work cannot re-enter this closing window.
        /// </summary>
        private void OnDisable()
        {
            AssemblyReloadEvents.beforeAssemblyReload -= CloseForEditorTransition;
            CompilationPipeline.compilationStarted -= OnCompilationStarted;
            EditorApplication.playModeStateChanged -= OnPlayModeStateChanged;
            EditorApplication.quitting -= CloseForEditorShutdown;
            EditorApplication.update -= CloseIfEditorBecomesUnsafe;
            // If a close helper already ran a callback, the call chosen here finds
            // _callbackInvoked set and does nothing.
            switch (ResolveCloseDisposition(_closedForEditorTransition, _closedForEditorShutdown))
            {
                case UpdateAvailableWindowCloseDisposition.Deferred:
                    InvokeDeferredOnce();
                    break;
                case UpdateAvailableWindowCloseDisposition.Dismissed:
                    InvokeDismissedOnce();
                    break;
                default:
                    DiscardCallbacks();
                    break;
            }
        }

        /// <summary>
        /// Shutdown wins over a transition. Both flags true gives None. Only the transition flag
        /// gives Deferred. Neither flag, which is a user close, gives Dismissed.
        /// </summary>
        internal static UpdateAvailableWindowCloseDisposition ResolveCloseDisposition(
            bool closedForEditorTransition,
            bool closedForEditorShutdown)
        {
            if (closedForEditorShutdown) return UpdateAvailableWindowCloseDisposition.None;
            return closedForEditorTransition
                ? UpdateAvailableWindowCloseDisposition.Deferred
                : UpdateAvailableWindowCloseDisposition.Dismissed;
        }

        private void OnGUI()
        {
            // Escape remains the standard non-action dismissal so the window cannot trap the editor flow.
            if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape)
            {
                Event.current.Use();
                // Neither flag is set here, so OnDisable resolves Dismissed and runs the dismissed
                // callback.
                Close();
                return;
            }

            EditorGUILayout.BeginVertical();
            GUILayout.Space(ContentPadding);
            EditorGUILayout.LabelField(UpdaterLocalization.UpdateAvailableHeading, EditorStyles.boldLabel);
            GUILayout.Space(10f);
            DrawVersionRow(UpdaterLocalization.InstalledVersionLabel, _installedVersion);
            DrawVersionRow(UpdaterLocalization.LatestVersionLabel, _latestVersion);
            GUILayout.Space(ContentPadding);
            EditorGUILayout.LabelField(
                UpdaterLocalization.ManualUpdateOnlyMessage,
                EditorStyles.wordWrappedLabel);

            GUILayout.FlexibleSpace();
            EditorGUILayout.BeginHorizontal();
            GUILayout.Space(ContentPadding);
            if (GUILayout.Button(UpdaterLocalization.OpenUpdateGuideButton, GUILayout.Height(ButtonHeight)))
            {
                // Close sits in a finally block, so the window still closes and reports a
                // dismissal even if opening the URL throws.
                try
                {
                    Application.OpenURL(UpdaterConstants.UpdateGuideUrl);
                }
                finally
                {
                    Close();
                }
            }

            GUILayout.Space(8f);
            if (GUILayout.Button(UpdaterLocalization.CloseForNowButton, GUILayout.Height(ButtonHeight)))
            {
                Close();
            }

            GUILayout.Space(ContentPadding);
            EditorGUILayout.EndHorizontal();
            GUILayout.Space(ContentPadding);
            EditorGUILayout.EndVertical();
        }

        private void OnCompilationStarted(object _)
        {
            // Reload interruption may not call OnDisable; close before the reload proceeds.
            CloseForEditorTransition();
        }

        private void OnPlayModeStateChanged(PlayModeStateChange state)
        {
            // Only leaving edit mode and having entered play mode close the window. The other play
            // mode states leave it open.
            if (state == PlayModeStateChange.ExitingEditMode || state == PlayModeStateChange.EnteredPlayMode)
            {
                CloseForEditorTransition();
            }
        }

        /// <summary>
        /// This per-frame check catches compiling, asset updating or a pending play mode change
        /// when no event reached the window. Once the first close runs, CloseForEditorTransition's
        /// flag check makes later frames do nothing.
        /// </summary>
        private void CloseIfEditorBecomesUnsafe()
        {
            if (EditorApplication.isCompiling
                || EditorApplication.isUpdating
                || EditorApplication.isPlayingOrWillChangePlaymode)
            {
                CloseForEditorTransition();
            }
        }

        /// <summary>
        /// The deferred callback runs before Close. OnDisable then finds _callbackInvoked set, so
        /// the dismissed callback cannot also fire. A window already closing for shutdown is left
        /// alone.
        /// </summary>
        private void CloseForEditorTransition()
        {
            if (_closedForEditorTransition || _closedForEditorShutdown) return;
            _closedForEditorTransition = true;
            InvokeDeferredOnce();
            Close();
        }

        /// <summary>
        /// No callback runs here. OnDisable sees the shutdown flag, resolves None and discards both
        /// callbacks.
        /// </summary>
        private void CloseForEditorShutdown()
        {
            if (_closedForEditorShutdown) return;
            _closedForEditorShutdown = true;
            Close();
        }

        private void InvokeDismissedOnce()
        {
            InvokeCallbackOnce(_onDismissed);
        }

        private void InvokeDeferredOnce()
        {
            InvokeCallbackOnce(_onDeferred);
        }

        private void DiscardCallbacks()
        {
            InvokeCallbackOnce(null);
        }

        /// <summary>
        /// The flag is set and both fields are cleared before the callback runs. This means a
        /// callback that closes the window or re-enters still cannot trigger a second one. A
        /// callback exception is logged and does not escape into Unity's window teardown.
        /// </summary>
        private void InvokeCallbackOnce(Action? callback)
        {
            if (_callbackInvoked) return;
            _callbackInvoked = true;
            _onDismissed = null;
            _onDeferred = null;
            try { callback?.Invoke(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        private static void DrawVersionRow(string label, string? value)
        {
            EditorGUILayout.BeginHorizontal();
            EditorGUILayout.LabelField(label, GUILayout.Width(160f));
            // The value is drawn as a selectable label so the version text can be selected and
            // copied. The row height is pinned to one line.
            EditorGUILayout.SelectableLabel(
                value,
                EditorStyles.label,
                GUILayout.Height(EditorGUIUtility.singleLineHeight));
            EditorGUILayout.EndHorizontal();
        }
    }
}
