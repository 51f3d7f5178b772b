// Stand-in for Godot's Object/RefCounted/Resource bases: signals (Connect, EmitSignal, ToSignal), deferred calls, validity.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Godot;

public class GodotObject : IDisposable
{
    public class SignalName { }
    public class MethodName { }

    [Flags]
    public enum ConnectFlags { Deferred = 1, Persist = 2, OneShot = 4, ReferenceCounted = 8 }

    internal bool _freed;
    private object _signalLock = new();
    private Dictionary<string, List<(Callable Callable, uint Flags)>>? _connections;
    private Dictionary<string, List<SignalAwaiter>>? _awaiters;

    public static bool IsInstanceValid(GodotObject? instance) => instance != null && !instance._freed;

    public virtual void _Notification(int what) { }

    /// <summary>
    /// Does nothing in this stub; Godot's Dispose releases the wrapper's hold on the native object.
    /// </summary>
    public void Dispose() { }

    /// <summary>Generated code overrides this to raise the [Signal] events of project classes.</summary>
    protected virtual bool RaiseGodotClassSignal(StringName signal, Variant[] args) => false;

    public Error EmitSignal(StringName signal, params Variant[] args)
    {
        args ??= System.Array.Empty<Variant>();
        RaiseGodotClassSignal(signal, args);
        string name = signal.ToString();
        List<SignalAwaiter>? waiting = null;
        List<(Callable Callable, uint Flags)>? targets = null;
        lock (_signalLock)
        {
            if (_awaiters != null && _awaiters.Remove(name, out var w)) waiting = w;
            if (_connections != null && _connections.TryGetValue(name, out var c))
            {
                targets = new(c);
                c.RemoveAll(x => (x.Flags & (uint)ConnectFlags.OneShot) != 0);
            }
        }
        if (waiting != null)
            foreach (var a in waiting) a.Complete(args);
        if (targets != null)
            foreach (var (callable, flags) in targets)
            {
                if ((flags & (uint)ConnectFlags.Deferred) != 0) callable.CallDeferred(args);
                else Node.Guard(() => callable.Call(args));
            }
        // Always Ok here, even for a signal the object never declares; Godot reports an error when
        // asked to emit a signal the object does not have.
        return Error.Ok;
    }

    /// <summary>Raises an engine signal: the C# event, then the signal for ToSignal and Connect.</summary>
    private protected void Raise(Action? handler, StringName signal)
    {
        Node.Guard(() => handler?.Invoke());
        EmitSignal(signal);
    }

    public Error Connect(StringName signal, Callable callable, uint flags = 0)
    {
        lock (_signalLock)
        {
            _connections ??= new();
            string name = signal.ToString();
            if (!_connections.TryGetValue(name, out var list)) _connections[name] = list = new();
            // The same callable connected twice is stored twice here and runs twice per emission;
            // Godot refuses a repeated connection with an error unless the ReferenceCounted flag
            // is set.
            list.Add((callable, flags));
        }
        return Error.Ok;
    }

    /// <summary>An awaitable that completes on the next emission of <paramref name="signal"/> by <paramref name="source"/>.</summary>
    public SignalAwaiter ToSignal(GodotObject source, StringName signal)
    {
        var awaiter = new SignalAwaiter();
        lock (source._signalLock)
        {
            source._awaiters ??= new();
            string name = signal.ToString();
            if (!source._awaiters.TryGetValue(name, out var list)) source._awaiters[name] = list = new();
            list.Add(awaiter);
        }
        return awaiter;
    }

    /// <summary>Calls the named method (by reflection) at the end of the frame.</summary>
    public Variant CallDeferred(StringName method, params Variant[] args)
    {
        string name = method.ToString();
        SceneTree.EnqueueDeferred(() =>
        {
            if (_freed) return;
            var m = FindMethod(GetType(), name, args.Length);
            if (m == null) { GD.PushError($"CallDeferred: method '{name}' not found on {GetType().Name}."); return; }
            m.Invoke(this, Variant.ConvertArgs(args, m.GetParameters()));
        });
        return default;
    }

    internal static MethodInfo? FindMethod(Type type, string name, int argCount)
    {
        for (var t = type; t != null; t = t.BaseType)
            foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (m.Name == name && m.GetParameters().Length >= argCount) return m;
        return null;
    }

    /// <summary>A shallow copy with no connections or waiting awaiters of its own.</summary>
    internal GodotObject CloneObject()
    {
        var copy = (GodotObject)MemberwiseClone();
        copy._signalLock = new object();
        copy._connections = null;
        copy._awaiters = null;
        return copy;
    }

    public override string ToString() => $"<{GetType().Name}#{GetHashCode()}>";
}

public class RefCounted : GodotObject { }

public class Resource : RefCounted
{
    public string ResourcePath { get; set; } = "";

    /// <summary>
    /// The subresources argument is ignored and the copy is always shallow; Godot also duplicates
    /// subresources when it is true.
    /// </summary>
    public Resource Duplicate(bool subresources = false) => (Resource)CloneObject();
}

public enum Error
{
    Ok = 0, Failed = 1, Unavailable = 2, Unconfigured = 3, FileNotFound = 7, FileCantOpen = 12, FileCantWrite = 13, FileCantRead = 14,
    InvalidParameter = 31, AlreadyExists = 32, DoesNotExist = 33, ParseError = 43,
}

public enum PropertyHint { None = 0, Range = 1, Enum = 2, File = 13, MultilineText = 18 }

[AttributeUsage(AttributeTargets.Delegate)]
public sealed class SignalAttribute : Attribute { }

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public sealed class ExportAttribute : Attribute
{
    public ExportAttribute(PropertyHint hint = PropertyHint.None, string hintString = "") { }
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class ToolAttribute : Attribute { }

[AttributeUsage(AttributeTargets.Class)]
public sealed class GlobalClassAttribute : Attribute { }

[AttributeUsage(AttributeTargets.Class)]
public sealed class ScriptPathAttribute : Attribute
{
    public ScriptPathAttribute(string path) { Path = path; }
    public string Path { get; }
}
