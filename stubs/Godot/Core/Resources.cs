// Stand-in for Godot's resource loading, scenes and GD helpers: res:// holds no files (loads give blank placeholders),
// user:// is a real folder (OS.UserDataDir).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Godot;

public class PackedScene : Resource
{
    public enum GenEditState { Disabled, Instance, Main, MainInherited }

    /// <summary>Host hook: the scene table, a res:// scene path to a new root node for it (null when not in the table).</summary>
    public static Func<string, Node?>? SceneFactory { get; set; }

    internal static PackedScene Create(string path) => new() { ResourcePath = path };

    public T Instantiate<T>(GenEditState editState = GenEditState.Disabled) where T : class
    {
        // Nodes come only from the host's scene table; a path not in it, or a root not of type T,
        // gives a new T from its parameterless constructor, where Godot builds the saved node
        // tree. The edit state is ignored.
        var root = SceneFactory?.Invoke(ResourcePath) as T ?? (T)Activator.CreateInstance(typeof(T))!;
        if (root is Node node) node.SceneFilePath = ResourcePath;
        return root;
    }

    public Node Instantiate(GenEditState editState = GenEditState.Disabled) => Instantiate<Node>(editState);
}

public static class GD
{
    private static readonly Dictionary<(string, Type), object> Cache = new();
    private static readonly Random Rng = new();

    /// <summary>A PackedScene holding the path, or a blank placeholder instance of T (cached per path, never null).</summary>
    public static T Load<T>(string path) where T : class
    {
        lock (Cache)
        {
            // Never null, unlike Godot for a missing file: any path gives a blank instance, of the
            // first concrete subtype in T's assembly when T is abstract.
            if (Cache.TryGetValue((path, typeof(T)), out var cached)) return (T)cached;
            var type = typeof(T).IsAbstract
                ? typeof(T).Assembly.GetTypes().First(t => typeof(T).IsAssignableFrom(t) && !t.IsAbstract)
                : typeof(T);
            var resource = (T)Activator.CreateInstance(type)!;
            if (resource is Resource r) r.ResourcePath = path;
            Cache[(path, typeof(T))] = resource;
            return resource;
        }
    }

    public static void Print(string what) => Console.WriteLine(what);
    public static void Print(params object[] what) => Console.WriteLine(string.Concat(what));
    public static void PrintErr(string what) => Console.Error.WriteLine(what);
    public static void PrintErr(params object[] what) => Console.Error.WriteLine(string.Concat(what));
    public static void PushError(string message) => Console.Error.WriteLine("ERROR: " + message);
    public static void PushError(params object[] what) => PushError(string.Concat(what));
    public static void PushWarning(string message) => Console.Error.WriteLine("WARNING: " + message);
    public static void PushWarning(params object[] what) => PushWarning(string.Concat(what));

    public static float Randf() { lock (Rng) return Rng.NextSingle(); }
    public static uint Randi() { lock (Rng) return (uint)Rng.NextInt64(0, 1L << 32); }
    public static int RandRange(int from, int to) { lock (Rng) return Rng.Next(Math.Min(from, to), Math.Max(from, to) + 1); }
}

public static class ResourceLoader
{
    private static readonly HashSet<string> ResourceExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".svg", ".webp", ".tscn", ".scn", ".tres", ".res", ".ogg", ".wav", ".mp3",
        ".ttf", ".otf", ".gdshader", ".shader",
    };

    /// <summary>user:// paths exist when the file does; res:// resources always "exist" (their loads give placeholders).</summary>
    public static bool Exists(string path, string typeHint = "") =>
        path.StartsWith("res://") ? ResourceExtensions.Contains(Path.GetExtension(path)) : File.Exists(OS.GlobalizePath(path));
}

public class FileAccess : RefCounted
{
    [Flags]
    public enum ModeFlags { Read = 1, Write = 2, ReadWrite = 3, WriteRead = 7 }

    private readonly string _path;

    private FileAccess(string path) { _path = path; }

    /// <summary>Opens a file under user:// (or an absolute path); res:// has no files, so null.</summary>
    public static FileAccess? Open(string path, ModeFlags flags)
    {
        // Only Read mode opens anything here; Write and the mixed modes give null instead of
        // creating or truncating the file as Godot does.
        if (path.StartsWith("res://")) return null;
        string full = OS.GlobalizePath(path);
        return flags == ModeFlags.Read && File.Exists(full) ? new FileAccess(full) : null;
    }

    public string GetAsText(bool skipCr = false)
    {
        string text = File.ReadAllText(_path);
        return skipCr ? text.Replace("\r", "") : text;
    }
}

public class DirAccess : RefCounted
{
    private readonly string _dir;

    private DirAccess(string dir) { _dir = dir; }

    public static DirAccess? Open(string path)
    {
        string full = OS.GlobalizePath(path);
        return Directory.Exists(full) ? new DirAccess(full) : null;
    }

    private string Full(string path) => path.Contains("://") || Path.IsPathRooted(path) ? OS.GlobalizePath(path) : Path.Combine(_dir, path);

    public bool FileExists(string path) => File.Exists(Full(path));

    public Error Remove(string path)
    {
        string full = Full(path);
        if (File.Exists(full)) File.Delete(full);
        else if (Directory.Exists(full)) Directory.Delete(full);
        else return Error.Failed;
        return Error.Ok;
    }

    public Error Rename(string from, string to)
    {
        string source = Full(from);
        if (!File.Exists(source)) return Error.Failed;
        // Only files are moved; a folder as the source gives Failed, though Godot's rename also
        // moves folders.
        File.Move(source, Full(to), overwrite: true);
        return Error.Ok;
    }
}

/// <summary>Sections of key = value pairs, saved in the engine's text form (strings quoted, numbers, true/false).</summary>
public class ConfigFile : RefCounted
{
    private readonly Dictionary<string, Dictionary<string, Variant>> _sections = new();

    public void SetValue(string section, string key, Variant value)
    {
        if (!_sections.TryGetValue(section, out var keys)) _sections[section] = keys = new();
        // A null value removes the key as in Godot, but the section is kept, even when it was just
        // created empty, where Godot drops a section left empty.
        if (value.Obj == null) keys.Remove(key);
        else keys[key] = value;
    }

    public Variant GetValue(string section, string key, Variant @default = default) =>
        _sections.TryGetValue(section, out var keys) && keys.TryGetValue(key, out var value) ? value : @default;

    public Error Save(string path)
    {
        var lines = new List<string>();
        foreach (var (section, keys) in _sections)
        {
            if (lines.Count > 0) lines.Add("");
            lines.Add($"[{section}]");
            lines.Add("");
            foreach (var (key, value) in keys) lines.Add($"{key}={Encode(value)}");
        }
        try { File.WriteAllText(OS.GlobalizePath(path), string.Join("\n", lines) + "\n"); }
        catch (IOException) { return Error.FileCantWrite; }
        catch (UnauthorizedAccessException) { return Error.FileCantWrite; }
        return Error.Ok;
    }

    public Error Load(string path)
    {
        string full = OS.GlobalizePath(path);
        if (path.StartsWith("res://") || !File.Exists(full)) return Error.FileNotFound;
        _sections.Clear();
        string section = "";
        foreach (var raw in File.ReadAllLines(full))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith(';')) continue;
            if (line.StartsWith('[') && line.EndsWith(']')) { section = line[1..^1]; continue; }
            int eq = line.IndexOf('=');
            if (eq <= 0) return Error.ParseError;
            SetValue(section, line[..eq].Trim(), Decode(line[(eq + 1)..].Trim()));
        }
        return Error.Ok;
    }

    /// <summary>
    /// Other types are written as their AsString text, not Godot's var_to_str form, so vectors,
    /// arrays and dictionaries don't load back as themselves.
    /// </summary>
    private static string Encode(Variant value) => value.Obj switch
    {
        string s => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n") + "\"",
        StringName or NodePath => Encode(value.AsString()),
        float or double => value.AsDouble() is var d && d == Math.Floor(d) && Math.Abs(d) < 1e15 ? d.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) : value.AsString(),
        _ => value.AsString(),
    };

    private static Variant Decode(string text)
    {
        if (text.Length >= 2 && text[0] == '"' && text[^1] == '"')
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 1; i < text.Length - 1; i++)
            {
                char c = text[i];
                if (c == '\\' && i + 1 < text.Length - 1)
                {
                    c = text[++i];
                    sb.Append(c == 'n' ? '\n' : c == 't' ? '\t' : c);
                }
                else sb.Append(c);
            }
            return sb.ToString();
        }
        if (text == "true") return true;
        if (text == "false") return false;
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        if (long.TryParse(text, System.Globalization.NumberStyles.Integer, inv, out long l)) return l;
        if (double.TryParse(text, System.Globalization.NumberStyles.Float, inv, out double d)) return d;
        return text;
    }
}

public static class OS
{
    private static string[] _userArgs = System.Array.Empty<string>();
    private static bool _debug;
    private static string? _userDataDir;

    /// <summary>Host hook: the arguments after "--".</summary>
    public static void SetCmdlineUserArgs(string[] args) => _userArgs = args ?? System.Array.Empty<string>();

    /// <summary>Host hook: what IsDebugBuild answers (false unless the host is given --debug).</summary>
    public static void SetDebugBuild(bool debug) => _debug = debug;

    /// <summary>Host hook: the folder user:// maps to (default: CALBEMEX_USER_DIR, else a folder under the temp dir).</summary>
    public static string UserDataDir
    {
        get
        {
            _userDataDir ??= System.Environment.GetEnvironmentVariable("CALBEMEX_USER_DIR") is { Length: > 0 } dir
                ? dir : Path.Combine(Path.GetTempPath(), "calbemex-user");
            Directory.CreateDirectory(_userDataDir);
            return _userDataDir;
        }
        set => _userDataDir = value;
    }

    internal static string GlobalizePath(string path) =>
        path.StartsWith("user://") ? Path.Combine(UserDataDir, path.Substring(7)) : path;

    public static string[] GetCmdlineUserArgs() => _userArgs;
    public static bool IsDebugBuild() => _debug;
    public static string GetEnvironment(string variable) => System.Environment.GetEnvironmentVariable(variable) ?? "";

    public static string GetName() =>
        OperatingSystem.IsWindows() ? "Windows" : OperatingSystem.IsMacOS() ? "macOS" : OperatingSystem.IsAndroid() ? "Android" : "Linux";

    /// <summary>Only the build and platform features; no export tags (prod, mobile) and no editor.</summary>
    public static bool HasFeature(string tagName) => tagName switch
    {
        "debug" => _debug,
        "release" => !_debug,
        "pc" => true,
        "template" => true,
        _ => string.Equals(tagName, GetName(), StringComparison.OrdinalIgnoreCase),
    };
}

public static class Time
{
    /// <summary>Milliseconds of frame time the host has stepped.</summary>
    public static ulong GetTicksMsec() => (ulong)(SceneTree.Clock * 1000.0);
    public static double GetUnixTimeFromSystem() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
}

public static class DisplayServer
{
    /// <summary>
    /// The clipboard is this process's string only; the system clipboard is never read or written.
    /// </summary>
    private static string _clipboard = "";

    public static void ClipboardSet(string clipboard) => _clipboard = clipboard ?? "";
    public static string ClipboardGet() => _clipboard;
}

public static class Performance
{
    public enum Monitor { TimeFps = 0, RenderTotalObjectsInFrame = 16, RenderTotalDrawCallsInFrame = 18 }

    internal static double FrameDelta;

    /// <summary>
    /// Only the FPS monitor has a value, rounded from the last frame's delta alone (a 1/60 s step
    /// gives 60); every other monitor gives 0.
    /// </summary>
    public static double GetMonitor(Monitor monitor) =>
        monitor == Monitor.TimeFps && FrameDelta > 0 ? Math.Round(1.0 / FrameDelta) : 0;
}

public static class RenderingServer
{
    public class SignalName
    {
        public static readonly StringName FramePostDraw = "frame_post_draw";
    }

    /// <summary>The object that emits frame_post_draw after each frame's draw pass.</summary>
    public static RenderingServerInstance Singleton { get; } = new();
}

public class RenderingServerInstance : GodotObject { }

public static class AudioServer
{
    private static readonly List<(string Name, float VolumeDb, string Send)> Buses = new() { ("Master", 0f, "") };

    public static int BusCount
    {
        get => Buses.Count;
        set
        {
            while (Buses.Count < value) AddBus();
            if (value >= 1 && Buses.Count > value) Buses.RemoveRange(value, Buses.Count - value);
        }
    }

    public static void AddBus(int atPosition = -1)
    {
        var bus = ($"New Bus {Buses.Count}", 0f, "Master");
        if (atPosition < 0 || atPosition > Buses.Count) Buses.Add(bus);
        else Buses.Insert(atPosition, bus);
    }

    public static int GetBusIndex(StringName busName) => Buses.FindIndex(b => b.Name == busName.ToString());
    public static float GetBusVolumeDb(int busIdx) => busIdx >= 0 && busIdx < Buses.Count ? Buses[busIdx].VolumeDb : 0f;

    public static void SetBusName(int busIdx, string name)
    {
        if (busIdx >= 0 && busIdx < Buses.Count) Buses[busIdx] = Buses[busIdx] with { Name = name };
    }

    public static void SetBusSend(int busIdx, StringName send)
    {
        if (busIdx >= 0 && busIdx < Buses.Count) Buses[busIdx] = Buses[busIdx] with { Send = send.ToString() };
    }

    public static void SetBusVolumeDb(int busIdx, float volumeDb)
    {
        if (busIdx >= 0 && busIdx < Buses.Count) Buses[busIdx] = Buses[busIdx] with { VolumeDb = volumeDb };
    }
}

public class AudioStream : Resource { }

/// <summary>Plays nothing: a stream without data plays until stopped.</summary>
public class AudioStreamPlayer : Node
{
    public new class SignalName : Node.SignalName
    {
        public static readonly StringName Finished = "finished";
    }

    public event Action? Finished;

    public StringName Bus { get; set; } = "Master";
    public AudioStream? Stream { get; set; }
    public bool Playing { get; set; }

    public void Play(float fromPosition = 0f) => Playing = Stream != null;
    public void Stop() => Playing = false;
}

public class RandomNumberGenerator : RefCounted
{
    /// <summary>
    /// Every new generator starts from seed 0 and so repeats the same sequence until Randomize is
    /// called, unlike Godot, whose generators start from a pseudo-random seed.
    /// </summary>
    private Random _rng = new(0);

    public void Randomize() => _rng = new Random();
    public int RandiRange(int from, int to) => _rng.Next(Math.Min(from, to), Math.Max(from, to) + 1);
}

public static class StringExtensions
{
    public static string GetFile(this string instance)
    {
        int i = Math.Max(instance.LastIndexOf('/'), instance.LastIndexOf('\\'));
        return i < 0 ? instance : instance.Substring(i + 1);
    }

    public static string StripEdges(this string instance, bool left = true, bool right = true)
    {
        static bool Edge(char c) => c <= ' ';
        int start = 0, end = instance.Length;
        if (left) while (start < end && Edge(instance[start])) start++;
        if (right) while (end > start && Edge(instance[end - 1])) end--;
        return instance.Substring(start, end - start);
    }
}
