// Stand-in for the Unity Editor, which can't run here, in its part as the package's host: it loads
// the package assembly into a collectible context, runs its [InitializeOnLoad] classes, offers its
// [MenuItem] commands, runs the editor loop in real time, raises the editor's events and prints
// the open windows as text. It does nothing else.
//
// EditorHost --project DIR [--prefs FILE] [--batch] [--language Japanese|English] [--package DLL]
// Commands, one a line on standard input: menu <path>, wait <seconds>, click <button>,
// toggle <label>, popup <label> <option>, escape, compile, reload, play, stop, quit.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using UnityEditor;
using UnityEditor.Compilation;
using UnityEngine;

var options = new Dictionary<string, string>();
for (var index = 0; index < args.Length; index++)
{
    options[args[index]] = args[index] == "--batch" ? "true" : args[++index];
}
Application.dataPath = Path.Combine(Path.GetFullPath(options["--project"]), "Assets");
EditorPrefs.filePath = options.GetValueOrDefault("--prefs", EditorPrefs.filePath);
Application.isBatchMode = options.ContainsKey("--batch");
Application.systemLanguage = Enum.Parse<SystemLanguage>(options.GetValueOrDefault(
    "--language", CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ja" ? "Japanese" : "English"));
var packagePath = options.GetValueOrDefault(
    "--package", Path.Combine(AppContext.BaseDirectory, "FenneDex.AvatarRecoveryUpdater.dll"));

var clock = Stopwatch.StartNew();
var shown = new Dictionary<EditorWindow, string>();
AssemblyLoadContext context = null!;
Assembly package = null!;
Load();

var commands = new BlockingCollection<string>();
new Thread(() =>
{
    string? line;
    while ((line = Console.ReadLine()) != null)
    {
        commands.Add(line);
    }
    commands.CompleteAdding();
}) { IsBackground = true }.Start();

while (!commands.IsCompleted)
{
    Guard(Tick);
    if (!commands.TryTake(out var line, 5))
    {
        continue;
    }
    Console.WriteLine("> " + line);
    var parts = line.Trim().Split(' ', 2);
    var argument = parts.Length > 1 ? parts[1] : string.Empty;
    if (parts[0] == "quit")
    {
        break;
    }
    Guard(() => Run(parts[0], argument));
    Guard(Draw);
}
EditorApplication.quitting?.Invoke();

void Run(string command, string argument)
{
    switch (command)
    {
        case "menu":
            var menuMethod = package.GetTypes()
                .SelectMany(type => type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .FirstOrDefault(method => method.GetCustomAttribute<MenuItem>()?.menuItem == argument);
            if (menuMethod == null)
            {
                Console.WriteLine("No such menu item: " + argument);
            }
            menuMethod?.Invoke(null, null);
            break;
        case "wait":
            var until = clock.Elapsed.TotalSeconds + double.Parse(argument, CultureInfo.InvariantCulture);
            while (clock.Elapsed.TotalSeconds < until)
            {
                Guard(Tick);
                Thread.Sleep(5);
            }
            break;
        case "click":
        case "toggle":
        case "escape":
            EditorWindow.focusedWindow?.DrawForHost(command, argument, null);
            break;
        case "popup":
            var cut = argument.LastIndexOf(' ');
            EditorWindow.focusedWindow?.DrawForHost(command, argument[..Math.Max(cut, 0)], argument[(cut + 1)..]);
            break;
        case "compile":
            // Here compilationStarted gets null where Unity passes a context object, and
            // isCompiling is true only inside this command, so no update tick ever sees it set.
            EditorApplication.isCompiling = true;
            CompilationPipeline.compilationStarted?.Invoke(null);
            Reload();
            EditorApplication.isCompiling = false;
            break;
        case "reload":
            Reload();
            break;
        case "play":
            // Only the flag and the events change here. By default Unity also reloads the script
            // domain when entering Play Mode, which this stub does only on compile or reload.
            EditorApplication.isPlayingOrWillChangePlaymode = true;
            EditorApplication.playModeStateChanged?.Invoke(PlayModeStateChange.ExitingEditMode);
            EditorApplication.playModeStateChanged?.Invoke(PlayModeStateChange.EnteredPlayMode);
            break;
        case "stop":
            EditorApplication.playModeStateChanged?.Invoke(PlayModeStateChange.ExitingPlayMode);
            EditorApplication.isPlayingOrWillChangePlaymode = false;
            EditorApplication.playModeStateChanged?.Invoke(PlayModeStateChange.EnteredEditMode);
            break;
        default:
            Console.WriteLine("Unknown command: " + command);
            break;
    }
}

void Tick()
{
    EditorApplication.timeSinceStartup = clock.Elapsed.TotalSeconds;
    var delayCall = EditorApplication.delayCall;
    EditorApplication.delayCall = null;
    delayCall?.Invoke();
    EditorApplication.update?.Invoke();
}

void Load()
{
    context = new AssemblyLoadContext("package", isCollectible: true);
    package = context.LoadFromAssemblyPath(packagePath);
    foreach (var type in package.GetTypes().Where(type => type.IsDefined(typeof(InitializeOnLoadAttribute), false)))
    {
        RuntimeHelpers.RunClassConstructor(type.TypeHandle);
    }
}

void Reload()
{
    AssemblyReloadEvents.beforeAssemblyReload?.Invoke();
    foreach (var window in EditorWindow.openWindows)
    {
        window.Close();
    }
    EditorApplication.update = null;
    EditorApplication.delayCall = null;
    EditorApplication.quitting = null;
    EditorApplication.playModeStateChanged = null;
    AssemblyReloadEvents.beforeAssemblyReload = null;
    CompilationPipeline.compilationStarted = null;
    context.Unload();
    Load();
}

void Draw()
{
    foreach (var window in shown.Keys.Except(EditorWindow.openWindows).ToList())
    {
        Console.WriteLine($"== {window.titleContent.text} (closed) ==");
        shown.Remove(window);
    }
    foreach (var window in EditorWindow.openWindows)
    {
        var text = window.DrawForHost(null, null, null);
        if (!shown.TryGetValue(window, out var previous) || previous != text)
        {
            shown[window] = text;
            Console.WriteLine($"== {window.titleContent.text} =={Environment.NewLine}{text}");
        }
    }
}

// Like the editor, an exception from the package is logged and the loop goes on.
void Guard(Action action)
{
    try
    {
        action();
    }
    catch (Exception exception)
    {
        Console.WriteLine("[Exception] " + exception.GetBaseException());
    }
}
