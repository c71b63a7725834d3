// Stand-in for the UnityEditor API that the package calls: Unity itself can't run here. The editor
// host (stubs/EditorHost) raises the events, sets the editor state and draws the open windows.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace UnityEditor
{
    public enum PlayModeStateChange { EnteredEditMode, ExitingEditMode, EnteredPlayMode, ExitingPlayMode }

    /// <summary>The delegates are raised, and emptied on a reload, by the host.</summary>
    public static class EditorApplication
    {
        public static Action update;
        public static Action delayCall;
        public static Action quitting;
        public static Action<PlayModeStateChange> playModeStateChanged;

        public static bool isCompiling { get; set; }
        public static bool isUpdating { get; set; }
        public static bool isPlayingOrWillChangePlaymode { get; set; }
        public static double timeSinceStartup { get; set; }
    }

    public static class AssemblyReloadEvents
    {
        public static Action beforeAssemblyReload;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class InitializeOnLoadAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class MenuItem : Attribute
    {
        public string menuItem;

        /// <summary>
        /// This stub ignores isValidateFunction and priority. In Unity, a method marked as a
        /// validate function only enables or disables its item and is not run as the command.
        /// </summary>
        public MenuItem(string itemName, bool isValidateFunction, int priority)
        {
            menuItem = itemName;
        }
    }

    /// <summary>Values of one scope, kept as invariant text like Unity's typed getters read them.</summary>
    internal sealed class PreferenceValues
    {
        internal Dictionary<string, string> Values = new Dictionary<string, string>();
        internal Action Changed;

        internal string GetString(string key, string defaultValue)
        {
            return Values.TryGetValue(key, out var value) ? value : defaultValue;
        }

        internal void SetString(string key, string value)
        {
            Values[key] = value;
            Changed?.Invoke();
        }

        internal int GetInt(string key, int defaultValue)
        {
            return int.TryParse(GetString(key, null), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
                ? value
                : defaultValue;
        }

        internal void SetInt(string key, int value)
        {
            SetString(key, value.ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>Per user: kept in a file, so the values outlast a restart.</summary>
    public static class EditorPrefs
    {
        private static string _filePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".unity-stand-in-editor-prefs.json");
        private static PreferenceValues _store;

        /// <summary>Set by the host: the file that keeps this user's values.</summary>
        public static string filePath
        {
            get => _filePath;
            set
            {
                _filePath = value;
                _store = null;
            }
        }

        private static PreferenceValues Store
        {
            get
            {
                if (_store == null)
                {
                    _store = new PreferenceValues { Changed = Save };
                    if (File.Exists(_filePath))
                    {
                        _store.Values = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(_filePath));
                    }
                }
                return _store;
            }
        }

        private static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_filePath)));
            File.WriteAllText(_filePath, JsonConvert.SerializeObject(Store.Values, Formatting.Indented));
        }

        public static bool HasKey(string key) => Store.Values.ContainsKey(key);
        public static string GetString(string key, string defaultValue = "") => Store.GetString(key, defaultValue);
        public static void SetString(string key, string value) => Store.SetString(key, value);
        public static int GetInt(string key, int defaultValue = 0) => Store.GetInt(key, defaultValue);
        public static void SetInt(string key, int value) => Store.SetInt(key, value);
        public static bool GetBool(string key, bool defaultValue = false) => Store.GetInt(key, defaultValue ? 1 : 0) != 0;
        public static void SetBool(string key, bool value) => Store.SetInt(key, value ? 1 : 0);
    }

    /// <summary>Kept in memory for the process: outlasts a reload of the package, not a restart.</summary>
    public static class SessionState
    {
        private static readonly PreferenceValues Store = new PreferenceValues();

        public static string GetString(string key, string defaultValue) => Store.GetString(key, defaultValue);
        public static void SetString(string key, string value) => Store.SetString(key, value);
        public static int GetInt(string key, int defaultValue) => Store.GetInt(key, defaultValue);
        public static void SetInt(string key, int value) => Store.SetInt(key, value);
        public static bool GetBool(string key, bool defaultValue) => Store.GetInt(key, defaultValue ? 1 : 0) != 0;
        public static void SetBool(string key, bool value) => Store.SetInt(key, value ? 1 : 0);
    }

    public static class EditorUtility
    {
        /// <summary>Prints the dialog; OK is its only button, so it returns true.</summary>
        public static bool DisplayDialog(string title, string message, string ok)
        {
            Console.WriteLine("[Dialog] " + title + Environment.NewLine + message + Environment.NewLine + "[" + ok + "]");
            // Returns at once without waiting. Unity shows a modal dialog and returns only after
            // the user closes it.
            return true;
        }
    }

    public class EditorWindow : ScriptableObject
    {
        private static readonly List<EditorWindow> OpenWindows = new List<EditorWindow>();
        private bool _closed;

        public GUIContent titleContent { get; set; } = new GUIContent(string.Empty);
        public Vector2 minSize { get; set; }
        public Vector2 maxSize { get; set; }

        /// <summary>The newest open window.</summary>
        public static EditorWindow focusedWindow => OpenWindows.LastOrDefault();

        /// <summary>For the host: the open windows, oldest first.</summary>
        public static EditorWindow[] openWindows => OpenWindows.ToArray();

        public static T GetWindow<T>(bool utility) where T : EditorWindow
        {
            T window = OpenWindows.OfType<T>().FirstOrDefault() ?? CreateInstance<T>();
            window.Show();
            return window;
        }

        public void Show()
        {
            OpenWindows.Remove(this);
            OpenWindows.Add(this);
        }

        public void ShowModalUtility()
        {
            // Unity's ShowModalUtility does not return until the window closes; this stub returns
            // at once, as Show does.
            Show();
        }

        /// <summary>
        /// Does nothing here because the host redraws every open window after each command, whereas
        /// Unity schedules a fresh OnGUI pass.
        /// </summary>
        public void Repaint()
        {
        }

        public void Close()
        {
            if (_closed)
            {
                return;
            }
            _closed = true;
            OpenWindows.Remove(this);
            // Only OnDisable is sent. Unity also destroys the window, which sends OnDestroy.
            SendMessage("OnDisable");
        }

        public void ShowNotification(GUIContent notification, double fadeoutWait)
        {
            Console.WriteLine("[Notification] " + notification.text);
        }

        /// <summary>
        /// For the host: runs OnGUI once with the queued input (click, toggle, popup or escape)
        /// and returns what the window showed as text.
        /// </summary>
        public string DrawForHost(string inputKind, string inputLabel, string inputOption)
        {
            Imgui.Begin(inputKind, inputLabel, inputOption);
            try
            {
                SendMessage("OnGUI");
            }
            finally
            {
                Imgui.End();
            }
            return Imgui.Text;
        }
    }

    public static class EditorGUILayout
    {
        public static void BeginVertical()
        {
        }

        public static void EndVertical()
        {
        }

        public static void BeginHorizontal()
        {
            Imgui.BeginRow();
        }

        public static void EndHorizontal()
        {
            Imgui.EndRow();
        }

        public static void LabelField(string label, GUIStyle style)
        {
            Imgui.Add(label);
        }

        public static void LabelField(string label, params GUILayoutOption[] options)
        {
            Imgui.Add(label);
        }

        public static void SelectableLabel(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            Imgui.Add(text);
        }

        public static bool Toggle(string label, bool value)
        {
            if (Imgui.TakeInput("toggle", label))
            {
                value = !value;
            }
            Imgui.Add((value ? "[x] " : "[ ] ") + label);
            return value;
        }

        public static int Popup(string label, int selectedIndex, string[] displayedOptions)
        {
            int chosen = Imgui.InputKind == "popup" && Imgui.InputLabel == label
                ? Array.IndexOf(displayedOptions, Imgui.InputOption)
                : -1;
            if (chosen >= 0 && Imgui.TakeInput("popup", label))
            {
                selectedIndex = chosen;
            }
            Imgui.Add(label + ": " + displayedOptions[selectedIndex]);
            return selectedIndex;
        }
    }

    public static class EditorGUI
    {
        public static void BeginChangeCheck()
        {
            // A single flag, so change checks do not nest as they do in Unity, and an inner
            // BeginChangeCheck clears a change that an outer check should still report.
            Imgui.Changed = false;
        }

        public static bool EndChangeCheck()
        {
            return Imgui.Changed;
        }
    }

    public static class EditorStyles
    {
        public static GUIStyle label = new GUIStyle();
        public static GUIStyle boldLabel = new GUIStyle();
        public static GUIStyle wordWrappedLabel = new GUIStyle();
        public static GUIStyle wordWrappedMiniLabel = new GUIStyle();
    }

    public static class EditorGUIUtility
    {
        public static float singleLineHeight => 18f;
    }
}

namespace UnityEditor.Compilation
{
    public static class CompilationPipeline
    {
        public static Action<object> compilationStarted;
    }
}

namespace UnityEditor.PackageManager
{
    /// <summary>The packages are the folders under the project's Packages folder that hold a package.json.</summary>
    public sealed class PackageInfo
    {
        public string name { get; private set; }
        public string version { get; private set; }
        public string resolvedPath { get; private set; }

        /// <summary>
        /// Only folders directly under Packages count here, that is, embedded packages. Unity also
        /// registers the packages it resolves from the project manifest into its package cache.
        /// </summary>
        public static PackageInfo[] GetAllRegisteredPackages()
        {
            string packagesPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(Application.dataPath)), "Packages");
            if (!Directory.Exists(packagesPath))
            {
                return Array.Empty<PackageInfo>();
            }
            return Directory.GetDirectories(packagesPath)
                .Where(folder => File.Exists(Path.Combine(folder, "package.json")))
                .Select(folder =>
                {
                    JObject manifest = JObject.Parse(File.ReadAllText(Path.Combine(folder, "package.json")));
                    return new PackageInfo
                    {
                        name = (string)manifest["name"],
                        version = (string)manifest["version"],
                        resolvedPath = folder
                    };
                })
                .ToArray();
        }

        public static PackageInfo FindForAssembly(Assembly assembly)
        {
            string location = assembly.Location;
            return string.IsNullOrEmpty(location)
                ? null
                : GetAllRegisteredPackages().FirstOrDefault(
                    package => location.StartsWith(package.resolvedPath + Path.DirectorySeparatorChar, StringComparison.Ordinal));
        }
    }
}
