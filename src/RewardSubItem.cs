using Godot;
using System.Collections.Generic;

namespace Calbemex;

/// <summary>
/// Small component for reward screens: a small icon and a value.
/// Icons are mapped from the currency key through a static dictionary.
/// </summary>
public partial class RewardSubItem : PanelContainer
{
    private TextureRect _icon = null!;
    private Label _valueLabel = null!;

    /// <summary>
    /// Textures load once, when the class is first used, and all instances share them. Keys are
    /// case-sensitive, so "gems" does not match.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> IconByKey = new()
    {
        ["Gems"]   = GD.Load<Texture2D>("res://assets/ui/icons/Icon_Gems.png"),
        ["Golds"]  = GD.Load<Texture2D>("res://assets/ui/icons/Icon_Golds.png"),
        ["Energy"] = GD.Load<Texture2D>("res://assets/ui/icons/Icon_Energy_Green.png"),
    };
    /// <summary>
    /// Unknown keys show the Gems icon rather than an empty slot.
    /// </summary>
    private static readonly Texture2D FallbackIcon = IconByKey["Gems"];

    public override void _Ready()
    {
        _icon       = GetNode<TextureRect>("%Icon");
        _valueLabel = GetNode<Label>("%ValueLabel");
    }

    public void SetData(string iconKey, int amount)
    {
        // A null iconKey throws here; only an unknown key falls back.
        _icon.Texture = IconByKey.TryGetValue(iconKey, out var tex) ? tex : FallbackIcon;
        // "N0" adds group separators and no decimals, per current culture: 12500 shows as "12,500"
        // in en-US.
        _valueLabel.Text = amount.ToString("N0");
    }
}
