using System;
using System.Collections.Generic;
using Godot;

namespace Calbemex;

/// <summary>
/// The shared modal dialog (dialog.tscn): a title, a message and a row of buttons. Any button
/// closes the dialog and then runs the callback at its index (a null callback only closes).
/// </summary>
public partial class DialogController : Control, IDialog
{
    private Label _titleLabel;
    private Label _messageLabel;
    private HBoxContainer _buttonRow;
    private bool _closed;

    public override void _Ready()
    {
        _titleLabel = GetNode<Label>("%TitleLabel");
        _messageLabel = GetNode<Label>("%MessageLabel");
        _buttonRow = GetNode<HBoxContainer>("%ButtonRow");
    }

    /// <summary>
    /// DialogManager adds the node before configuring it, so _Ready has already run.
    /// </summary>
    public void Configure(string title, string message, IReadOnlyList<DialogButton> buttons, IReadOnlyList<Action> callbacks)
    {
        _titleLabel.Text = title;
        _messageLabel.Text = message;

        foreach (var child in _buttonRow.GetChildren())
            child.QueueFree();

        for (int i = 0; i < buttons.Count; i++)
        {
            // A shorter callback list leaves the extra buttons with no action.
            var callback = i < callbacks.Count ? callbacks[i] : null;
            var button = new Button { Text = buttons[i].Text, SizeFlagsHorizontal = SizeFlags.ExpandFill };
            ApplyStyle(button, buttons[i].Style);
            button.Pressed += () => Close(callback);
            _buttonRow.AddChild(button);
        }
    }

    /// <summary>
    /// The first press wins; the node is freed before the callback runs, so a callback that opens
    /// another dialog shows it alone.
    /// </summary>
    private void Close(Action? callback)
    {
        if (_closed) return;
        _closed = true;
        AudioManager.Instance?.PlayUiClick();
        QueueFree();
        callback?.Invoke();
    }

    /// <summary>
    /// Colours a button by style name; unknown names get the blue look.
    /// </summary>
    internal static void ApplyStyle(Button button, string style)
    {
        var (bg, border) = style switch
        {
            "green" => (new Color("1f7a3a"), new Color("3fbf66")),
            "red" => (new Color("8c1e2c"), new Color("e03e4e")),
            "gray" => (new Color("3a4150"), new Color("6b7385")),
            _ => (new Color("2b3a67"), new Color("4a6aa8")),
        };
        var box = new StyleBoxFlat
        {
            BgColor = bg,
            BorderColor = border,
            BorderWidthLeft = 2, BorderWidthTop = 2, BorderWidthRight = 2, BorderWidthBottom = 2,
            CornerRadiusTopLeft = 16, CornerRadiusTopRight = 16,
            CornerRadiusBottomLeft = 16, CornerRadiusBottomRight = 16,
        };
        box.ContentMarginLeft = 24; box.ContentMarginRight = 24;
        box.ContentMarginTop = 10; box.ContentMarginBottom = 10;
        button.AddThemeStyleboxOverride("normal", box);
    }
}
