// Stand-in for the Godot engine's runner: boots project.godot headless and drives it with text commands.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Calbemex.GameServer;
using Godot;
using Environment = System.Environment;
using Range = Godot.Range;

namespace Calbemex.Host;

public sealed class HeadlessHost : IDisposable
{
    public const double Delta = 1.0 / 60;
    const int FramesAfterCommand = 3;

    public SceneTree Tree { get; }
    public string ProjectDir { get; }
    public string UserDir { get; }
    public bool QuitRequested => _quit || Tree.QuitRequested;

    /// <summary>The game server outlives the program, as a real one would: a second launch in this process on the
    /// same port finds it (and its running games) still there; a launch on another port replaces it.</summary>
    static GameServerStandIn? _server;
    static int _serverPort;
    readonly List<Node> _autoloads = new();
    readonly Stopwatch _clock = Stopwatch.StartNew();
    long _frames;
    bool _quit, _disposed;

    HeadlessHost(SceneTree tree, string projectDir, string userDir)
    {
        Tree = tree; ProjectDir = projectDir; UserDir = userDir;
    }

    /// <summary>args: [res://scene.tscn | ScriptClass] [user args...]; "--debug" makes OS.IsDebugBuild() true.</summary>
    public static HeadlessHost Boot(params string[] args)
    {
        // Only a first argument that does not start with '-' names the scene or script class, and
        // every other argument becomes a user argument. Godot treats only the arguments after "--"
        // as user arguments, and its debug-build flag depends on the build, not on an argument.
        string? first = args.Length > 0 && !args[0].StartsWith('-') ? args[0] : null;
        var userArgs = first == null ? args : args[1..];
        OS.SetCmdlineUserArgs(userArgs);
        OS.SetDebugBuild(userArgs.Contains("--debug"));

        var projectDir = FindProjectDir();
        var project = ReadProject(Path.Combine(projectDir, "project.godot"));
        var userDir = Environment.GetEnvironmentVariable("CALBEMEX_USER_DIR") is { Length: > 0 } dir
            ? dir : Path.Combine(Path.GetTempPath(), "calbemex-user");
        Directory.CreateDirectory(userDir);
        OS.UserDataDir = userDir;

        Environment.SetEnvironmentVariable("CALBEMEX_SERVER_ADDRESS", "127.0.0.1");
        if (!int.TryParse(Environment.GetEnvironmentVariable("CALBEMEX_SERVER_PORT"), out var port))
            Environment.SetEnvironmentVariable("CALBEMEX_SERVER_PORT", (port = 9050).ToString());
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("CALBEMEX_PLAYFAB_DATA")))
            Environment.SetEnvironmentVariable("CALBEMEX_PLAYFAB_DATA", Path.Combine(userDir, "playfab.json"));

        PackedScene.SceneFactory = SceneTable.Create;
        if (_server == null || _serverPort != port)
        {
            _server?.Dispose();
            (_server, _serverPort) = (GameServerStandIn.Start(port), port);
        }
        var host = new HeadlessHost(new SceneTree(), projectDir, userDir);
        try
        {
            foreach (var (name, path) in project.GetValueOrDefault("autoload") ?? new())
            {
                // Godot loads the script or scene at an autoload's path and reads a leading '*' as
                // the global-name flag. Here the '*' is dropped and the file name is instantiated
                // as a class name.
                var cls = Path.GetFileNameWithoutExtension(path.TrimStart('*'));
                var node = (Node)Activator.CreateInstance(SceneTable.FindClass(cls)
                    ?? throw new InvalidOperationException($"autoload {name}: no class {cls}"))!;
                node.Name = name;
                host._autoloads.Add(node);
                host.Tree.Root.AddChild(node);
            }

            var main = first ?? project.GetValueOrDefault("application")?.FirstOrDefault(kv => kv.Key == "run/main_scene").Value
                ?? throw new InvalidOperationException("project.godot has no run/main_scene");
            Node scene;
            if (main.StartsWith("res://"))
                scene = GD.Load<PackedScene>(main).Instantiate();
            else
                scene = (Node)Activator.CreateInstance(SceneTable.FindClass(main)
                    ?? throw new ArgumentException($"no Node class named {main}"))!;
            host.Tree.OpenScene(scene);
            host.Frames(FramesAfterCommand);
        }
        catch
        {
            host.Dispose();
            throw;
        }
        return host;
    }

    static string FindProjectDir()
    {
        foreach (var start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
            for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "project.godot"))) return dir.FullName;
        throw new FileNotFoundException("project.godot not found above the current or the program's directory");
    }

    /// <summary>project.godot: [section] then key=value lines; string values are quoted.</summary>
    static Dictionary<string, List<(string Key, string Value)>> ReadProject(string file)
    {
        var sections = new Dictionary<string, List<(string, string)>>();
        var current = sections[""] = new();
        foreach (var raw in File.ReadLines(file))
        {
            // Values are kept as raw text with their outer quotes trimmed, one line each. Godot
            // parses them as typed values, and a value may span several lines.
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith(';')) continue;
            if (line.StartsWith('[')) { current = sections[line.Trim('[', ']')] = new(); continue; }
            var eq = line.IndexOf('=');
            if (eq > 0) current.Add((line[..eq].Trim(), line[(eq + 1)..].Trim().Trim('"')));
        }
        return sections;
    }

    // ---- frames ----

    /// <summary>Runs frames of Delta seconds, kept in step with the wall clock so network replies and Task.Delay keep pace.</summary>
    void Frames(int count)
    {
        for (var i = 0; i < count && !Tree.QuitRequested; i++)
        {
            // Godot steps each frame by the time actually measured since the last one. Here every
            // frame advances a fixed Delta, and the loop sleeps to keep pace with the wall clock.
            // When it falls more than 0.25 s behind, it resets the frame count instead of running
            // extra frames.
            Tree.Step(Delta);
            var ahead = ++_frames * Delta - _clock.Elapsed.TotalSeconds;
            if (ahead > 0) Thread.Sleep(TimeSpan.FromSeconds(ahead));
            else if (ahead < -0.25) _frames = (long)(_clock.Elapsed.TotalSeconds / Delta); // don't race to catch up
        }
    }

    public void Wait(double seconds) => Frames(Math.Max(1, (int)Math.Ceiling(seconds / Delta)));

    /// <summary>Takes the game-server stand-in away (false) or brings it back on the same port (true).</summary>
    public void SetServerRunning(bool running)
    {
        if (!running) { _server?.Dispose(); _server = null; }
        else _server ??= GameServerStandIn.Start(_serverPort);
    }

    // ---- commands ----

    /// <summary>Runs one command line (screen, click, type, key, wait, quit) and returns what it prints.</summary>
    public string Run(string line)
    {
        var parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return "";
        var rest = parts.Length > 1 ? parts[1].Trim() : "";
        try
        {
            switch (parts[0])
            {
                case "screen": return Screen();
                case "click": Click(rest); return $"clicked {rest}";
                case "type":
                    var t = rest.Split(' ', 2);
                    Type(t[0], t.Length > 1 ? t[1] : "");
                    return $"typed into {t[0]}";
                case "key": Key(rest); return $"key {rest}";
                case "wait": Wait(double.Parse(rest, CultureInfo.InvariantCulture)); return $"waited {rest}s";
                case "quit": _quit = true; return "quit";
                default: return $"unknown command: {parts[0]} (screen, click, type, key, wait, quit)";
            }
        }
        catch (Exception e)
        {
            return $"error: {(e is ArgumentException or FormatException ? e.Message : e.ToString())}";
        }
    }

    /// <summary>Sends a left press and release to the visible control with that name or text.</summary>
    public void Click(string nameOrText)
    {
        var control = FindVisible(nameOrText) ?? throw new ArgumentException($"no visible control '{nameOrText}'");
        control.PushGuiInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true });
        control.PushGuiInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false });
        Frames(FramesAfterCommand);
    }

    /// <summary>Clears the named LineEdit and types the text into it.</summary>
    public void Type(string name, string text)
    {
        if (FindVisible(name) is not LineEdit edit) throw new ArgumentException($"no visible LineEdit '{name}'");
        edit.Text = "";
        edit.InsertTextAtCaret(text);
        Frames(FramesAfterCommand);
    }

    /// <summary>Presses and releases a key: ui_cancel (Escape), ui_accept (Enter) or a Key name such as F2, Space, 1.</summary>
    public void Key(string name)
    {
        var key = name switch
        {
            "ui_cancel" => Godot.Key.Escape,
            "ui_accept" => Godot.Key.Enter,
            _ when Enum.TryParse<Godot.Key>(name, true, out var k) && !char.IsDigit(name[0]) => k,
            _ when Enum.TryParse<Godot.Key>("Key" + name, true, out var d) => d,
            _ => throw new ArgumentException($"unknown key '{name}'"),
        };
        Tree.Root.PushInput(new InputEventKey { Keycode = key, Pressed = true });
        Tree.Root.PushInput(new InputEventKey { Keycode = key, Pressed = false });
        Frames(FramesAfterCommand);
    }

    // ---- looking at the tree ----

    /// <summary>The current scene first, then the rest under Root: popups added to Root and the autoloads' CanvasLayers.</summary>
    IEnumerable<Node> Layers()
    {
        if (Tree.CurrentScene is { } scene) yield return scene;
        foreach (var child in Tree.Root.GetChildren())
        {
            if (child == Tree.CurrentScene) continue;
            if (_autoloads.Contains(child))
                foreach (var layer in Descendants(child, false).OfType<CanvasLayer>()) yield return layer;
            else yield return child;
        }
    }

    static IEnumerable<Node> Descendants(Node node, bool visibleOnly)
    {
        if (visibleOnly && node is CanvasItem { Visible: false }) yield break;
        yield return node;
        foreach (var child in node.GetChildren())
            foreach (var n in Descendants(child, visibleOnly)) yield return n;
    }

    Control? FindVisible(string nameOrText)
    {
        foreach (var layer in Layers())
        {
            var controls = Descendants(layer, true).OfType<Control>().ToList();
            if ((controls.FirstOrDefault(c => Named(c, nameOrText))
                 ?? controls.FirstOrDefault(c => TextOf(c) == nameOrText)) is { } found) return found;
        }
        return null;
    }

    /// <summary>A node anywhere in the tree (visible or not) by name, the current scene first.</summary>
    public T? Find<T>(string name) where T : Node =>
        Layers().SelectMany(l => Descendants(l, false)).OfType<T>().FirstOrDefault(n => Named(n, name));

    /// <summary>"Name", or "Ancestor/Name" to pick one of several alike (e.g. LudoCard/PlayButton).</summary>
    static bool Named(Node node, string name)
    {
        var parts = name.Split('/');
        if (node.Name.ToString() != parts[^1]) return false;
        var at = node.GetParent();
        for (var i = parts.Length - 2; i >= 0; i--)
        {
            while (at != null && at.Name.ToString() != parts[i]) at = at.GetParent();
            if (at == null) return false;
            at = at.GetParent();
        }
        return true;
    }

    static string? TextOf(Node node) => node switch
    {
        Label l => l.Text,
        Button b => b.Text,
        LineEdit e => e.Text,
        _ => null,
    };

    /// <summary>The visible nodes of the current scene and the overlays: type, name, text and state, indented by depth.</summary>
    public string Screen()
    {
        var sb = new StringBuilder();
        foreach (var layer in Layers())
        {
            var lines = new List<string>();
            Print(layer, 0, lines);
            if (lines.Count == 0 || layer is CanvasLayer && lines.Count == 1) continue;
            var title = layer == Tree.CurrentScene ? $"scene {(layer.SceneFilePath is { Length: > 0 } path ? path : layer.GetType().Name)}" : $"overlay {layer.GetParent()?.Name}/{layer.Name}";
            sb.AppendLine($"== {title}");
            lines.ForEach(l => sb.AppendLine(l));
        }
        sb.Append("== end");
        return sb.ToString();
    }

    static void Print(Node node, int depth, List<string> lines)
    {
        if (node is CanvasItem { Visible: false }) return;
        var line = new StringBuilder().Append(' ', depth * 2).Append(node.GetType().Name).Append(' ').Append(node.Name.ToString());
        if (TextOf(node) is { } text) line.Append(" \"").Append(text.Replace("\n", "\\n")).Append('"');
        if (node is Range r) line.Append(" value=").Append(r.Value.ToString(CultureInfo.InvariantCulture));
        if (node is BaseButton { Disabled: true }) line.Append(" [disabled]");
        if (node is BaseButton { ButtonPressed: true }) line.Append(" [on]");
        lines.Add(line.ToString());
        foreach (var child in node.GetChildren()) Print(child, depth + 1, lines);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        foreach (var child in Tree.Root.GetChildren()) child.QueueFree();
        Tree.Step(Delta);
    }
}
