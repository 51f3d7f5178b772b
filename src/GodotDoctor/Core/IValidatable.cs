using Godot;

namespace GodotDoctor.Core;

/// <summary>
/// Interface for components that support design-time validation
/// </summary>
public interface IValidatable
{
    /// <summary>
    /// Get validation conditions for this component
    /// </summary>
    /// <returns>Array of conditions to validate</returns>
    Godot.Collections.Array GetValidationConditions();
}
