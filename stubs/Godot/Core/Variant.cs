// Stand-in for Godot's StringName, NodePath, Variant, Callable and SignalAwaiter: plain managed values.
using System;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Godot;

public sealed class StringName : IEquatable<StringName>
{
    private readonly string _value;

    public StringName(string? name) { _value = name ?? ""; }

    public static implicit operator StringName(string from) => new(from);
    public static implicit operator string(StringName? from) => from?._value ?? "";

    public bool Equals(StringName? other) => other is not null && other._value == _value;
    public override bool Equals(object? obj) => obj is StringName s && Equals(s);
    public override int GetHashCode() => _value.GetHashCode();
    public static bool operator ==(StringName? left, StringName? right) => left is null ? right is null : left.Equals(right);
    public static bool operator !=(StringName? left, StringName? right) => !(left == right);
    public override string ToString() => _value;
}

public sealed class NodePath : IEquatable<NodePath>
{
    private readonly string _path;

    public NodePath() { _path = ""; }
    public NodePath(string? path) { _path = path ?? ""; }

    public bool IsEmpty => _path.Length == 0;

    public static implicit operator NodePath(string from) => new(from);
    public static implicit operator string(NodePath? from) => from?._path ?? "";

    public bool Equals(NodePath? other) => other is not null && other._path == _path;
    public override bool Equals(object? obj) => obj is NodePath p && Equals(p);
    public override int GetHashCode() => _path.GetHashCode();
    public static bool operator ==(NodePath? left, NodePath? right) => left is null ? right is null : left.Equals(right);
    public static bool operator !=(NodePath? left, NodePath? right) => !(left == right);
    public override string ToString() => _path;
}

/// <summary>A boxed value of any of the types the scripts pass around.</summary>
public readonly struct Variant : IEquatable<Variant>
{
    private readonly object? _obj;

    private Variant(object? obj) { _obj = obj is Variant v ? v._obj : obj; }

    /// <summary>The held value (null for an empty Variant).</summary>
    public object? Obj => _obj;

    public static Variant From<T>(T from) => new(from);

    public static implicit operator Variant(bool from) => new(from);
    public static implicit operator Variant(int from) => new(from);
    public static implicit operator Variant(long from) => new(from);
    public static implicit operator Variant(float from) => new(from);
    public static implicit operator Variant(double from) => new(from);
    public static implicit operator Variant(string from) => new(from);
    public static implicit operator Variant(StringName from) => new(from);
    public static implicit operator Variant(NodePath from) => new(from);
    public static implicit operator Variant(Vector2 from) => new(from);
    public static implicit operator Variant(Vector3 from) => new(from);
    public static implicit operator Variant(Color from) => new(from);
    public static implicit operator Variant(GodotObject from) => new(from);
    public static implicit operator Variant(Collections.Array from) => new(from);
    public static implicit operator Variant(Collections.Dictionary from) => new(from);

    public T As<T>() => (T)Convert(_obj, typeof(T))!;
    public bool AsBool() => As<bool>();
    public double AsDouble() => As<double>();
    public string AsString() => _obj switch
    {
        null => "<null>",
        bool b => b ? "true" : "false",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => _obj.ToString() ?? "",
    };

    public override string ToString() => AsString();
    public bool Equals(Variant other) => Equals(_obj, other._obj);
    public override bool Equals(object? obj) => obj is Variant v && Equals(v);
    public override int GetHashCode() => _obj?.GetHashCode() ?? 0;

    /// <summary>Converts a held value to <paramref name="type"/> the way the engine's marshalling does (numbers widen/narrow, enums from numbers).</summary>
    internal static object? Convert(object? value, Type type)
    {
        if (value is Variant v) value = v._obj;
        if (type == typeof(Variant)) return new Variant(value);
        if (value == null) return type.IsValueType ? Activator.CreateInstance(type) : null;
        if (type.IsInstanceOfType(value)) return value;
        var target = Nullable.GetUnderlyingType(type) ?? type;
        if (target.IsEnum) return Enum.ToObject(target, System.Convert.ToInt64(value, CultureInfo.InvariantCulture));
        if (target == typeof(string)) return new Variant(value).AsString();
        if (target == typeof(StringName)) return new StringName(value.ToString());
        if (target == typeof(NodePath)) return new NodePath(value.ToString());
        if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(target))
            return System.Convert.ChangeType(value is Enum ? System.Convert.ToInt64(value) : value, target, CultureInfo.InvariantCulture);
        throw new InvalidCastException($"Cannot convert Variant of {value.GetType().Name} to {type.Name}.");
    }

    internal static object?[] ConvertArgs(Variant[] args, ParameterInfo[] parameters)
    {
        var result = new object?[parameters.Length];
        for (int i = 0; i < parameters.Length; i++)
            result[i] = i < args.Length ? Convert(args[i], parameters[i].ParameterType)
                : parameters[i].HasDefaultValue ? parameters[i].DefaultValue : null;
        return result;
    }
}

/// <summary>A reference to a method: here a managed delegate.</summary>
public readonly struct Callable
{
    private readonly Delegate? _delegate;

    public Callable(Delegate @delegate) { _delegate = @delegate; }

    /// <summary>
    /// Godot's Callable also has From overloads for delegates with more parameters and with results
    /// that take arguments; only these three shapes are here.
    /// </summary>
    public static Callable From(Action action) => new(action);
    public static Callable From<T0>(Action<T0> action) => new(action);
    public static Callable From<TResult>(Func<TResult> func) => new(func);

    public Variant Call(params Variant[] args)
    {
        if (_delegate == null) return default;
        if (_delegate.Target is GodotObject o && !GodotObject.IsInstanceValid(o)) return default;
        var result = _delegate.DynamicInvoke(Variant.ConvertArgs(args ?? System.Array.Empty<Variant>(), _delegate.Method.GetParameters()));
        return Variant.From(result);
    }

    /// <summary>Runs the call at the end of the current frame on the main thread (safe from any thread).</summary>
    public void CallDeferred(params Variant[] args)
    {
        var self = this;
        SceneTree.EnqueueDeferred(() => self.Call(args));
    }
}

/// <summary>Completes on the next emission of a signal; the result is the signal's arguments.</summary>
public class SignalAwaiter : INotifyCompletion
{
    private Variant[]? _result;
    private Action? _continuation;
    private readonly object _lock = new();

    public bool IsCompleted => _result != null;

    public Variant[] GetResult() => _result ?? System.Array.Empty<Variant>();

    public SignalAwaiter GetAwaiter() => this;

    public void OnCompleted(Action continuation)
    {
        lock (_lock)
        {
            if (_result == null) { _continuation += continuation; return; }
        }
        continuation();
    }

    internal void Complete(Variant[] args)
    {
        Action? continuation;
        lock (_lock)
        {
            if (_result != null) return;
            _result = args;
            continuation = _continuation;
            _continuation = null;
        }
        continuation?.Invoke();
    }
}
