using System;
using Godot;

namespace Calbemex;

/// <summary>
/// The shared text-input dialog (input_dialog.tscn). Confirm (or Enter) closes it and hands the
/// trimmed text to onConfirm; empty input is not accepted. Cancel only closes.
/// </summary>
public partial class InputDialogController : Control, IInputDialog
{
    private Label _titleLabel;
    private Label _messageLabel;
    private LineEdit _input;
    private Button _confirmBtn;
    private Button _cancelBtn;
    private Action<string> _onConfirm;
    private bool _closed;

    public override void _Ready()
    {
        _titleLabel = GetNode<Label>("%TitleLabel");
        _messageLabel = GetNode<Label>("%MessageLabel");
        _input = GetNode<LineEdit>("%InputEdit");
        _confirmBtn = GetNode<Button>("%ConfirmButton");
        _cancelBtn = GetNode<Button>("%CancelButton");

        _confirmBtn.Pressed += OnConfirmPressed;
        _input.TextSubmitted += _ => OnConfirmPressed();
        _cancelBtn.Pressed += Close;
    }

    public void Configure(string title, string message, string placeholder, string initialText,
                          string confirmText, string confirmStyle, bool secret, Action<string> onConfirm)
    {
        _titleLabel.Text = title;
        _messageLabel.Text = message;
        _input.PlaceholderText = placeholder;
        _input.Text = initialText ?? "";
        _input.Secret = secret;
        _confirmBtn.Text = confirmText;
        DialogController.ApplyStyle(_confirmBtn, confirmStyle);
        _onConfirm = onConfirm;
    }

    private void OnConfirmPressed()
    {
        var text = _input.Text.StripEdges();
        if (_closed || string.IsNullOrEmpty(text)) return;
        Close();
        _onConfirm?.Invoke(text);
    }

    /// <summary>
    /// Freed before the callback runs, so a callback that opens the next prompt shows it alone.
    /// </summary>
    private void Close()
    {
        if (_closed) return;
        _closed = true;
        AudioManager.Instance?.PlayUiClick();
        QueueFree();
    }
}
