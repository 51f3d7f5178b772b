// Stand-in for Godot's SceneTree main loop, Viewport/Window and timers: the host drives it one frame at a time with Step(delta).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Godot;

public class MainLoop : GodotObject { }

public class SceneTree : MainLoop
{
    public new class SignalName : MainLoop.SignalName
    {
        public static readonly StringName ProcessFrame = "process_frame";
    }

    private static readonly ConcurrentQueue<Action> Deferred = new();
    private static readonly ConcurrentQueue<Node> DeleteQueue = new();
    private static double _clock;

    private readonly MainThreadContext _context = new();
    private readonly List<SceneTreeTimer> _timers = new();
    private readonly List<Tween> _tweens = new();
    private Func<Node>? _pendingScene;

    /// <summary>Host hook: creates the root window, becomes the main loop and installs the frame loop's SynchronizationContext on this thread.</summary>
    public SceneTree()
    {
        Root = new Window { Name = "root" };
        Root.EnterAsRoot(this);
        Engine.MainLoop = this;
        SynchronizationContext.SetSynchronizationContext(_context);
    }

    internal static SceneTree? Current => Engine.GetMainLoop() as SceneTree;

    /// <summary>Seconds of frame time the host has stepped (all trees).</summary>
    internal static double Clock => _clock;

    public Window Root { get; }
    public Node? CurrentScene { get; set; }

    /// <summary>Host hook: set by Quit().</summary>
    public bool QuitRequested { get; private set; }
    public int ExitCode { get; private set; }

    public void Quit(int exitCode = 0) { QuitRequested = true; ExitCode = exitCode; }

    public Error ChangeSceneToFile(string path)
    {
        // Always Ok, even for a path the scene table doesn't know, where Godot reports a scene it
        // can't load; the swap happens near the end of the next Step.
        _pendingScene = () => PackedScene.Create(path).Instantiate();
        return Error.Ok;
    }

    public Error ReloadCurrentScene()
    {
        if (CurrentScene == null) return Error.Unconfigured;
        var (path, type) = (CurrentScene.SceneFilePath, CurrentScene.GetType());
        _pendingScene = path != "" ? () => PackedScene.Create(path).Instantiate() : () => (Node)Activator.CreateInstance(type)!;
        return Error.Ok;
    }

    /// <summary>Host hook: makes <paramref name="root"/> the current scene (the old one is freed).</summary>
    public void OpenScene(Node root)
    {
        var old = CurrentScene;
        if (old != null && old != root) old.FreeNow();
        CurrentScene = root;
        if (root.GetParent() == null) Root.AddChild(root);
    }

    public SceneTreeTimer CreateTimer(double timeSec, bool processAlways = true, bool processInPhysics = false, bool ignoreTimeScale = false)
    {
        // The three flags are ignored: the timer counts down every Step by the raw delta.
        var timer = new SceneTreeTimer { TimeLeft = timeSec };
        _timers.Add(timer);
        return timer;
    }

    public Tween CreateTween() => CreateTweenBoundTo(null);

    internal Tween CreateTweenBoundTo(Node? node)
    {
        var tween = new Tween(node);
        _tweens.Add(tween);
        return tween;
    }

    public Collections.Array<Node> GetNodesInGroup(StringName group) =>
        new(Root.SelfAndDescendants().Where(n => n.IsInGroup(group)).ToList());

    internal static void EnqueueDeferred(Action action) => Deferred.Enqueue(action);

    internal static void QueueDelete(Node node) => DeleteQueue.Enqueue(node);

    /// <summary>Host hook: one frame. Posted continuations and deferred calls, process_frame, _Process, timers and tweens,
    /// draw, deferred calls again, a pending scene change, then the nodes queued for deletion.</summary>
    public void Step(double delta)
    {
        _clock += delta;
        Performance.FrameDelta = delta;
        RunQueued();
        EmitSignal(SignalName.ProcessFrame);

        foreach (var node in Root.SelfAndDescendants().ToList())
        {
            if (!node.IsInsideTree() || !GodotObject.IsInstanceValid(node)) continue;
            node.InternalProcess(delta);
            if (node.ProcessEnabled) Node.Guard(() => node._Process(delta));
        }

        foreach (var timer in _timers.ToList())
            if (timer.Advance(delta)) _timers.Remove(timer);
        foreach (var tween in _tweens.ToList())
            if (!tween.Advance(delta)) _tweens.Remove(tween);

        foreach (var node in Root.SelfAndDescendants().ToList())
            if (node is CanvasItem item) item.DrawIfQueued();
        RenderingServer.Singleton.EmitSignal(RenderingServer.SignalName.FramePostDraw);

        RunQueued();
        if (_pendingScene != null) ApplySceneChange();
        while (DeleteQueue.TryDequeue(out var node)) node.FreeNow();
    }

    private void RunQueued()
    {
        _context.RunPending();
        for (int n = Deferred.Count; n > 0 && Deferred.TryDequeue(out var action); n--)
            Node.Guard(action);
    }

    private void ApplySceneChange()
    {
        var create = _pendingScene!;
        _pendingScene = null;
        OpenScene(create());
    }

    /// <summary>Awaits continue in the frame loop, as in the engine: posts run at the next Step on the main thread.</summary>
    private sealed class MainThreadContext : SynchronizationContext
    {
        private readonly ConcurrentQueue<(SendOrPostCallback Callback, object? State)> _queue = new();
        private readonly int _threadId = System.Environment.CurrentManagedThreadId;

        public override void Post(SendOrPostCallback d, object? state) => _queue.Enqueue((d, state));

        public override void Send(SendOrPostCallback d, object? state)
        {
            if (System.Environment.CurrentManagedThreadId == _threadId) { d(state); return; }
            using var done = new ManualResetEventSlim();
            Post(s => { try { d(s); } finally { done.Set(); } }, state);
            done.Wait();
        }

        public override SynchronizationContext CreateCopy() => this;

        public void RunPending()
        {
            var previous = Current;
            SetSynchronizationContext(this);
            for (int n = _queue.Count; n > 0 && _queue.TryDequeue(out var item); n--)
                Node.Guard(() => item.Callback(item.State));
            SetSynchronizationContext(previous);
        }
    }
}

public class SceneTreeTimer : RefCounted
{
    public new class SignalName : RefCounted.SignalName
    {
        public static readonly StringName Timeout = "timeout";
    }

    public event Action? Timeout;

    public double TimeLeft { get; set; }

    internal bool Advance(double delta)
    {
        TimeLeft -= delta;
        if (TimeLeft > 0) return false;
        TimeLeft = 0;
        Raise(Timeout, SignalName.Timeout);
        return true;
    }
}

public class Timer : Node
{
    public new class SignalName : Node.SignalName
    {
        public static readonly StringName Timeout = "timeout";
    }

    private bool _running;

    public event Action? Timeout;

    public double WaitTime { get; set; } = 1.0;
    public bool OneShot { get; set; }
    public bool Autostart { get; set; }
    public double TimeLeft { get; private set; }

    public override void _Ready()
    {
        if (Autostart) Start();
    }

    public void Start(double timeSec = -1)
    {
        if (timeSec > 0) WaitTime = timeSec;
        TimeLeft = WaitTime;
        _running = true;
    }

    public void Stop()
    {
        _running = false;
        TimeLeft = 0;
    }

    internal override void InternalProcess(double delta)
    {
        if (!_running) return;
        TimeLeft -= delta;
        if (TimeLeft > 0) return;
        if (OneShot) { _running = false; TimeLeft = 0; }
        else TimeLeft = Math.Max(TimeLeft + WaitTime, 0.0001);
        Raise(Timeout, SignalName.Timeout);
    }
}

public class Viewport : Node
{
    private bool _inputHandled;
    private Vector2 _mousePosition;

    /// <summary>The visible area; the project's window size.</summary>
    public Vector2 Size { get; set; } = new(1152, 648);

    public Rect2 GetVisibleRect() => new(Vector2.Zero, Size);

    public Vector2 GetMousePosition() => _mousePosition;

    /// <summary>
    /// A new blank texture on each call, not one holding the rendered frame as in Godot.
    /// </summary>
    public ViewportTexture GetTexture() => new();

    public void SetInputAsHandled() => _inputHandled = true;

    /// <summary>Host hook: delivers an input event: _Input on every node (last in tree order first), then _UnhandledInput unless handled.</summary>
    public void PushInput(InputEvent @event)
    {
        if (@event is InputEventMouse mouse) _mousePosition = mouse.Position;
        _inputHandled = false;
        var nodes = SelfAndDescendants().ToList();
        nodes.Reverse();
        // Only _Input and _UnhandledInput passes run; there is no GUI or shortcut pass as in
        // Godot.
        foreach (var node in nodes)
        {
            if (_inputHandled) return;
            if (node.IsInsideTree()) Guard(() => node._Input(@event));
        }
        foreach (var node in nodes)
        {
            if (_inputHandled) return;
            if (node.IsInsideTree()) Guard(() => node._UnhandledInput(@event));
        }
    }

    internal void EnterAsRoot(SceneTree tree)
    {
        _tree = tree;
        _ready = true;
    }
}

public class Window : Viewport { }

public static class Engine
{
    internal static MainLoop? MainLoop;

    public static MainLoop? GetMainLoop() => MainLoop;

    /// <summary>
    /// Fixed values, whatever the host; Godot's dictionary also has keys such as hex, build and
    /// hash that are not given here.
    /// </summary>
    public static Collections.Dictionary GetVersionInfo() => new()
    {
        ["major"] = 4, ["minor"] = 4, ["patch"] = 1, ["status"] = "stable", ["string"] = "4.4.1.stable",
    };
}
