/*
 * A waiting message panel. ShowWaiting replaces only the title or body text that isn't blank,
 * keeps the earlier text otherwise, and shows the panel.
 */
using Godot;

namespace Calbemex;

public partial class WaitPanel : PanelContainer
{
    [Export] public bool PreviewOnStandalone { get; set; } = true;

    private Label _title = null!;
    private Label _body = null!;

    public override void _Ready()
    {
        _title = GetNode<Label>("%Title");
        _body = GetNode<Label>("%Body");
        // Run as its own scene, the panel appears at once for preview.
        if (PreviewOnStandalone && GetTree()?.CurrentScene == this)
            Visible = true;
    }

    public void ShowWaiting(string? title = null, string? body = null)
    {
        if (!string.IsNullOrWhiteSpace(title)) _title.Text = title;
        if (!string.IsNullOrWhiteSpace(body)) _body.Text = body;
        Visible = true;
    }

    public new void Hide() => Visible = false;
}
