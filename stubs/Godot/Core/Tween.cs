// Stand-in for Godot's Tween and tweeners: steps run in sequence (or in parallel) on the frame clock; a property tweener
// sets its final value when its time is up (no in-between values).
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;

namespace Godot;

public class Tween : RefCounted
{
    public enum TransitionType { Linear, Sine, Quint, Quart, Quad, Expo, Elastic, Cubic, Circ, Bounce, Back, Spring }
    public enum EaseType { In, Out, InOut, OutIn }

    public new class SignalName : RefCounted.SignalName
    {
        public static readonly StringName Finished = "finished";
    }

    private readonly Node? _boundNode;
    private readonly List<List<Tweener>> _steps = new();
    private bool _parallel;
    private bool _nextParallel;
    private bool _nextChained;
    private int _loops = 1;
    private int _loopsDone;
    private int _current;
    private bool _valid = true;
    private bool _paused;

    public event Action? Finished;

    internal Tween(Node? boundNode) { _boundNode = boundNode; }

    public bool IsValid() => _valid;
    public bool IsRunning() => _valid && !_paused;
    public void Kill() => _valid = false;
    public void Pause() => _paused = true;
    public void Play() => _paused = false;

    public Tween SetTrans(TransitionType trans) => this;
    public Tween SetEase(EaseType ease) => this;
    public Tween SetParallel(bool parallel = true) { _parallel = parallel; return this; }
    public Tween Parallel() { _nextParallel = true; return this; }
    public Tween Chain() { _nextChained = true; return this; }
    public Tween SetLoops(int loops = 0) { _loops = loops; return this; }

    public PropertyTweener TweenProperty(GodotObject @object, NodePath property, Variant finalVal, double duration) =>
        Append(new PropertyTweener(@object, property.ToString(), finalVal, duration));

    public IntervalTweener TweenInterval(double time) => Append(new IntervalTweener(time));

    public CallbackTweener TweenCallback(Callable callback) => Append(new CallbackTweener(callback));

    /// <summary>
    /// The method is called once, with the final value when the duration is up; from is ignored,
    /// where Godot calls it every frame with interpolated values.
    /// </summary>
    public MethodTweener TweenMethod(Callable method, Variant from, Variant to, double duration) =>
        Append(new MethodTweener(method, to, duration));

    private T Append<T>(T tweener) where T : Tweener
    {
        bool parallel = _steps.Count > 0 && !_nextChained && (_parallel || _nextParallel);
        if (!parallel) _steps.Add(new List<Tweener>());
        _steps[^1].Add(tweener);
        _nextParallel = _nextChained = false;
        return tweener;
    }

    /// <summary>One frame; false once the tween is done (finished, killed or its node freed).</summary>
    internal bool Advance(double delta)
    {
        if (!_valid) return false;
        if (_boundNode != null)
        {
            if (!IsInstanceValid(_boundNode)) { _valid = false; return false; }
            if (!_boundNode.IsInsideTree()) return true;
        }
        if (_paused) return true;
        if (_steps.Count == 0)
        {
            GD.PushError("Tween without commands, aborting.");
            _valid = false;
            return false;
        }
        double left = delta;
        bool progressedThisLoop = false;
        while (_valid)
        {
            double stepLeft = double.MaxValue;
            bool done = true;
            foreach (var tweener in _steps[_current])
            {
                double rest = tweener.Advance(left);
                if (rest < 0) done = false;
                else stepLeft = Math.Min(stepLeft, rest);
            }
            if (!done || !_valid) return _valid;
            progressedThisLoop |= stepLeft < left || _steps[_current].Exists(t => t.Total > 0);
            left = stepLeft;
            if (++_current < _steps.Count) continue;
            _current = 0;
            _loopsDone++;
            if (_loops > 0 && _loopsDone >= _loops)
            {
                _valid = false;
                Raise(Finished, SignalName.Finished);
                return false;
            }
            foreach (var step in _steps)
                foreach (var tweener in step) tweener.Reset();
            if (!progressedThisLoop) return true; // an endless loop of instant steps: resume next frame
            progressedThisLoop = false;
        }
        return false;
    }
}

public abstract class Tweener : RefCounted
{
    private double _elapsed;
    private bool _fired;

    protected double Delay { get; set; }
    protected double Duration { get; }

    protected Tweener(double duration) { Duration = duration; }

    internal double Total => Delay + Duration;

    /// <summary>Adds time; returns the time left over after the tweener finished, or -1 while it runs.</summary>
    internal double Advance(double delta)
    {
        if (_fired) return delta;
        _elapsed += delta;
        if (_elapsed < Total) return -1;
        _fired = true;
        Finish();
        return _elapsed - Total;
    }

    internal void Reset() { _elapsed = 0; _fired = false; }

    private protected abstract void Finish();
}

public class PropertyTweener : Tweener
{
    private readonly GodotObject _target;
    private readonly string _property;
    private readonly Variant _final;

    internal PropertyTweener(GodotObject target, string property, Variant final, double duration) : base(duration)
    {
        _target = target;
        _property = property;
        _final = final;
    }

    public PropertyTweener SetDelay(double delay) { Delay = delay; return this; }
    public PropertyTweener SetTrans(Tween.TransitionType trans) => this;
    public PropertyTweener SetEase(Tween.EaseType ease) => this;

    private protected override void Finish()
    {
        if (!IsInstanceValid(_target)) return;
        Node.Guard(() =>
        {
            if (!SetIndexed(_target, _property, _final))
                GD.PushError($"The tweened property \"{_property}\" does not exist in object \"{_target.GetType().Name}\".");
        });
    }

    /// <summary>Sets "property" or "property:sub" (Godot snake_case or the C# name) on an object by reflection.</summary>
    internal static bool SetIndexed(object target, string path, Variant value)
    {
        var parts = path.Split(':');
        var member = FindMember(target.GetType(), parts[0]);
        if (member == null) return false;
        if (parts.Length == 1) return SetMember(member, target, value);
        object? box = GetMember(member, target);
        if (box == null) return false;
        var sub = FindMember(box.GetType(), parts[1]);
        if (sub == null || !SetMember(sub, box, value)) return false;
        return SetMember(member, target, Variant.From(box));
    }

    private static MemberInfo? FindMember(Type type, string name)
    {
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase;
        string pascal = ToPascal(name);
        for (var t = type; t != null; t = t.BaseType)
        {
            var prop = t.GetProperty(pascal, flags | BindingFlags.DeclaredOnly);
            if (prop != null && prop.CanWrite) return prop;
            var field = t.GetField(pascal, flags | BindingFlags.DeclaredOnly);
            if (field != null) return field;
        }
        return null;
    }

    private static string ToPascal(string name)
    {
        var sb = new StringBuilder();
        foreach (var word in name.Split('_', StringSplitOptions.RemoveEmptyEntries))
            sb.Append(char.ToUpperInvariant(word[0])).Append(word, 1, word.Length - 1);
        return sb.ToString();
    }

    private static object? GetMember(MemberInfo m, object target) =>
        m is PropertyInfo p ? p.GetValue(target) : ((FieldInfo)m).GetValue(target);

    private static bool SetMember(MemberInfo m, object target, Variant value)
    {
        if (m is PropertyInfo p) p.SetValue(target, Variant.Convert(value, p.PropertyType));
        else ((FieldInfo)m).SetValue(target, Variant.Convert(value, ((FieldInfo)m).FieldType));
        return true;
    }
}

public class IntervalTweener : Tweener
{
    internal IntervalTweener(double time) : base(time) { }

    private protected override void Finish() { }
}

public class CallbackTweener : Tweener
{
    private readonly Callable _callback;

    internal CallbackTweener(Callable callback) : base(0) { _callback = callback; }

    private protected override void Finish() => Node.Guard(() => _callback.Call());
}

public class MethodTweener : Tweener
{
    private readonly Callable _method;
    private readonly Variant _to;

    internal MethodTweener(Callable method, Variant to, double duration) : base(duration)
    {
        _method = method;
        _to = to;
    }

    private protected override void Finish() => Node.Guard(() => _method.Call(_to));
}
