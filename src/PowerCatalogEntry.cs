/*
 * Immutable display data for one power, holding name, description, optional icon and tint, set
 * once by the constructor and read-only afterward.
 */
using Godot;

namespace Calbemex;

public readonly struct PowerCatalogEntry
{
    public string Name { get; }
    public string Description { get; }
    public Texture2D? Icon { get; }
    public Color Tint { get; }

    public PowerCatalogEntry(string name, string description, Texture2D? icon, Color tint)
    {
        Name = name;
        Description = description;
        Icon = icon;
        Tint = tint;
    }
}
