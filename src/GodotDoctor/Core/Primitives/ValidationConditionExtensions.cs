/*
 * Copies each ValidationCondition's Inner value, in order, into an untyped Godot array.
 */
using Godot;

namespace GodotDoctor.Core.Primitives;

public static class ValidationConditionExtensions
{
    public static Godot.Collections.Array ToGodotArray(this ValidationCondition[] conditions)
    {
        var arr = new Godot.Collections.Array();
        foreach (var c in conditions)
            arr.Add(c.Inner);
        return arr;
    }
}
