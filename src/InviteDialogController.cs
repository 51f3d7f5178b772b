using System;
using Godot;
using SilverArc.Messages;

namespace Calbemex;

/// <summary>
/// A friend's match invite (invite_dialog.tscn): who invites, to which game, for what stake.
/// InviteNotificationController frees the dialog itself when either button is pressed.
/// </summary>
public partial class InviteDialogController : Control, IInviteDialog
{
    private AvatarDisplay _avatar;
    private Label _senderLabel;
    private Label _messageLabel;
    private Label _gameLabel;
    private Label _stakeLabel;
    private Button _acceptBtn;
    private Button _declineBtn;
    private Action _onAccept;
    private Action _onDecline;

    public override void _Ready()
    {
        _avatar = GetNode<AvatarDisplay>("%AvatarDisplay");
        _senderLabel = GetNode<Label>("%SenderLabel");
        _messageLabel = GetNode<Label>("%MessageLabel");
        _gameLabel = GetNode<Label>("%GameLabel");
        _stakeLabel = GetNode<Label>("%StakeLabel");
        _acceptBtn = GetNode<Button>("%AcceptButton");
        _declineBtn = GetNode<Button>("%DeclineButton");

        _acceptBtn.Pressed += () => _onAccept?.Invoke();
        _declineBtn.Pressed += () => _onDecline?.Invoke();
    }

    public void Configure(FriendInviteMessage invite, Action onAccept, Action onDecline)
    {
        _onAccept = onAccept;
        _onDecline = onDecline;
        _senderLabel.Text = invite.SenderDisplayName;
        _messageLabel.Text = invite.Message;
        _gameLabel.Text = GameTypeDisplay.GetName(invite.GameType);
        // A friendly match without a stake hides the stake line.
        _stakeLabel.Text = $"شرط: {GameTypeDisplay.FormatCoins(invite.GoldAmount)} سکه";
        _stakeLabel.Visible = invite.GoldAmount > 0;
        if (!string.IsNullOrEmpty(invite.SenderAvatarUrl))
            _avatar.SetAvatar(invite.SenderAvatarUrl, showFullBody: false);
    }
}
