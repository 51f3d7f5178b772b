// Stand-in for Godot.Collections: Array, Array<T> and Dictionary as plain managed collections.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Godot.Collections;

public sealed class Array : Collection<Variant>
{
}

public sealed class Array<T> : Collection<T>
{
    public Array() { }
    public Array(IEnumerable<T> items) : base(new List<T>(items)) { }
}

public sealed class Dictionary : Dictionary<Variant, Variant> { }
