// Stand-in for the UnityEngine API that the package calls: Unity itself can't run here. The editor
// host (stubs/EditorHost) sets the values Unity would own and draws the windows through Imgui.
using System;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public enum SystemLanguage { English, Japanese }

    public static class Application
    {
        public static bool isBatchMode { get; set; }
        public static SystemLanguage systemLanguage { get; set; }
        public static string dataPath { get; set; }

        public static void OpenURL(string url)
        {
            Console.WriteLine("[OpenURL] " + url);
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine("[Log] " + message);
        }

        public static void LogWarning(object message)
        {
            Console.WriteLine("[Warning] " + message);
        }

        public static void LogException(Exception exception)
        {
            Console.WriteLine("[Exception] " + exception);
        }
    }

    public class ScriptableObject
    {
        /// <summary>Like Unity, runs the new instance's OnEnable.</summary>
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            T instance = Activator.CreateInstance<T>();
            instance.SendMessage("OnEnable");
            return instance;
        }

        internal void SendMessage(string methodName)
        {
            GetType()
                .GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(this, null);
        }
    }

    public sealed class GUIContent
    {
        public string text;

        public GUIContent(string text)
        {
            this.text = text;
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public enum EventType { KeyDown, Repaint, Used }

    public enum KeyCode { None, Escape }

    public sealed class Event
    {
        public static Event current { get; internal set; } = new Event();

        public EventType type { get; set; } = EventType.Repaint;
        public KeyCode keyCode { get; set; }

        public void Use()
        {
            type = EventType.Used;
        }
    }

    public sealed class GUIStyle
    {
    }

    public sealed class GUILayoutOption
    {
    }

    public static class GUILayout
    {
        public static void Space(float pixels)
        {
        }

        public static void FlexibleSpace()
        {
        }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            Imgui.Add("[" + text + "]");
            return Imgui.TakeInput("click", text);
        }

        public static GUILayoutOption Width(float width)
        {
            return new GUILayoutOption();
        }

        public static GUILayoutOption Height(float height)
        {
            return new GUILayoutOption();
        }
    }

    /// <summary>
    /// Stand-in only: records what a window draws as lines of text, and holds the input that the
    /// host queued for the window being drawn.
    /// </summary>
    internal static class Imgui
    {
        private static readonly StringBuilder Lines = new StringBuilder();
        private static StringBuilder _row;

        internal static string InputKind;
        internal static string InputLabel;
        internal static string InputOption;
        internal static bool Changed;

        internal static void Begin(string kind, string label, string option)
        {
            Lines.Clear();
            _row = null;
            InputKind = kind;
            InputLabel = label;
            InputOption = option;
            Event.current = kind == "escape"
                ? new Event { type = EventType.KeyDown, keyCode = KeyCode.Escape }
                : new Event();
        }

        internal static string Text => Lines.ToString().TrimEnd();

        internal static void End()
        {
            InputKind = null;
        }

        internal static void Add(string text)
        {
            if (_row == null)
            {
                Lines.AppendLine(text);
            }
            else
            {
                _row.Append(_row.Length > 0 ? "  " : string.Empty).Append(text);
            }
        }

        internal static void BeginRow()
        {
            _row = new StringBuilder();
        }

        internal static void EndRow()
        {
            string row = _row?.ToString();
            _row = null;
            if (!string.IsNullOrEmpty(row))
            {
                Lines.AppendLine(row);
            }
        }

        /// <summary>True once for the control the queued input names; the input is then used up.</summary>
        internal static bool TakeInput(string kind, string label)
        {
            if (InputKind != kind || InputLabel != label)
            {
                return false;
            }
            InputKind = null;
            Changed = true;
            return true;
        }
    }
}
