/*
 * Shows a bottom-center hint for the picked power: the scene is hidden on ready and made visible
 * by either Show overload, which fill the icon, the name and the secondary line. A cancel button
 * press is re-emitted as the CancelPressed signal for whatever owns the bar.
 */
using Godot;
using SilverArc.Messages.Ludo;

namespace Calbemex;

/// <summary>
/// Bottom-center panel showing the picked power icon, name, a secondary line,
/// and a cancel button.
/// </summary>
[ScriptPath("res://scripts/game/ludo/LudoPowerHintBar.cs")]
public partial class LudoPowerHintBar : PanelContainer
{
    /// <summary>
    /// Raised on each cancel button press; the bar does not hide itself, so the listener decides
    /// what cancelling means.
    /// </summary>
    [Signal]
    public delegate void CancelPressedEventHandler();

    private TextureRect _iconRect;
    private Label _nameLabel;
    private Label _descriptionLabel;
    private Button _cancelButton;

    public override void _Ready()
    {
        _iconRect = GetNode<TextureRect>("%HintIcon");
        _nameLabel = GetNode<Label>("%HintName");
        _descriptionLabel = GetNode<Label>("%HintDescription");
        _cancelButton = GetNode<Button>("%HintCancel");
        _cancelButton.Pressed += OnCancelPressed;
        // Stays hidden until one of the Show overloads sets Visible.
        Visible = false;
    }

    public override void _ExitTree()
    {
        // The null check covers the node leaving the tree before _Ready assigned the button.
        if (_cancelButton != null)
        {
            _cancelButton.Pressed -= OnCancelPressed;
        }
    }

    private void OnCancelPressed()
    {
        EmitSignal(SignalName.CancelPressed);
    }

    public void Show(LudoPowerType type, Texture2D icon, string secondaryLine = null)
    {
        // A non-null secondaryLine replaces the catalog description, so Show(type, icon) displays
        // the catalog text and Show(type, icon, "2 left") displays "2 left".
        var (name, description) = LudoPowerCatalog.StringsFor(type);
        _iconRect.Texture = icon;
        _nameLabel.Text = name;
        _descriptionLabel.Text = secondaryLine ?? description;
        Visible = true;
    }

    public void Show(Texture2D icon, string name, string secondaryLine = null)
    {
        _iconRect.Texture = icon;
        _nameLabel.Text = name;
        // Falls back to an empty string so that text left by an earlier Show is cleared.
        _descriptionLabel.Text = secondaryLine ?? "";
        Visible = true;
    }

    /// <summary>
    /// Changes only the description text; the icon, the name and the visibility keep their current
    /// state.
    /// </summary>
    public void SetSecondaryLine(string line)
    {
        _descriptionLabel.Text = line;
    }
}
