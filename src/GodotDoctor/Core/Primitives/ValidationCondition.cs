using Godot;

namespace GodotDoctor.Core.Primitives;

/// <summary>
/// One design-time validation condition; Inner is the engine-side object handed to the plugin.
/// </summary>
public class ValidationCondition
{
    public GodotObject Inner { get; init; }
}
