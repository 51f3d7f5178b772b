using System;
using Godot;
using SilverArc.Messages;

namespace Calbemex;

/// <summary>
/// Asked after a reconnect when the server still holds an unfinished game (restore_game_dialog.tscn):
/// resume it or give it up. Either choice closes the dialog and runs its callback once.
/// </summary>
public partial class RestoreGameDialogController : Control, IRestoreGameDialog
{
    private Label _messageLabel;
    private Button _resumeBtn;
    private Button _resignBtn;
    private Action _onJoin;
    private Action _onResign;
    private bool _closed;

    public override void _Ready()
    {
        _messageLabel = GetNode<Label>("%MessageLabel");
        _resumeBtn = GetNode<Button>("%ResumeButton");
        _resignBtn = GetNode<Button>("%ResignButton");

        _resumeBtn.Pressed += () => Close(_onJoin);
        _resignBtn.Pressed += () => Close(_onResign);
    }

    public void Configure(GameRestorePromptMessage prompt, Action onJoin, Action onResign)
    {
        _onJoin = onJoin;
        _onResign = onResign;
        var opponent = string.IsNullOrEmpty(prompt.OpponentName) ? "حریف" : prompt.OpponentName;
        _messageLabel.Text = $"بازی {GameTypeDisplay.GetName(prompt.GameType)} شما با {opponent} نیمه‌تمام مانده است.\nادامه می‌دهید یا انصراف؟";
    }

    private void Close(Action choice)
    {
        if (_closed) return;
        _closed = true;
        AudioManager.Instance?.PlayUiClick();
        QueueFree();
        choice?.Invoke();
    }
}
