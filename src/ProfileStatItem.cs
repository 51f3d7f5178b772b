/*
 * Shows one stat row. _Ready binds the icon and two labels by unique name, and Configure must run
 * after it to write the title, the grouped value and an optional icon.
 */
using System.Globalization;
using Godot;

namespace Calbemex;

/// <summary>
/// Displays a single profile stat: fills in the icon + label values.
/// </summary>
public partial class ProfileStatItem : PanelContainer
{
    private TextureRect _icon = null!;
    private Label _titleLabel = null!;
    private Label _valueLabel = null!;

    public override void _Ready()
    {
        _icon = GetNode<TextureRect>("%StatIcon");
        _titleLabel = GetNode<Label>("%StatTitle");
        _valueLabel = GetNode<Label>("%StatValue");
    }

    public void Configure(string title, int value, string iconPath)
    {
        _titleLabel.Text = title;
        // N0 with the invariant culture groups thousands with commas and has no decimals, e.g.
        // 12345 shows as 12,345.
        _valueLabel.Text = value.ToString("N0", CultureInfo.InvariantCulture);
        // An empty path or a path with no resource leaves the current icon texture unchanged.
        if (!string.IsNullOrEmpty(iconPath) && ResourceLoader.Exists(iconPath))
        {
            _icon.Texture = GD.Load<Texture2D>(iconPath);
        }
    }
}
