using Godot;
using SilverArc.Messages;

namespace Calbemex;

/// <summary>
/// Listens to <see cref="FriendService.InviteReceived"/> and shows the
/// invite dialog as an overlay above whatever scene is currently active.
/// </summary>
/// <remarks>
/// Single-instance gate: if a dialog is already open when another invite
/// arrives we silently decline the new one (the user is already engaged;
/// stacking dialogs is confusing). We call FriendService.DeclineInvite()
/// so the host is told promptly.
/// </remarks>
public partial class InviteNotificationController : Node
{
    /// <summary>
    /// Set in _Ready and never cleared here, so it can still point at a node that has left the
    /// tree.
    /// </summary>
    public static InviteNotificationController? Instance { get; private set; }

    private CanvasLayer? _overlay;
    private Control? _current;
    private FriendInviteMessage? _currentInvite;
    private bool _subscribed;

    private static readonly PackedScene InviteDialogScene =
        GD.Load<PackedScene>("res://scenes/shared/invite_dialog.tscn");

    public override void _Ready()
    {
        Instance = this;

        // Layer 101 draws the dialog above canvas layers with lower numbers, whatever scene is
        // active.
        _overlay = new CanvasLayer
        {
            Name = "InviteOverlay",
            Layer = 101,
        };
        AddChild(_overlay);

        // Wire to FriendService.InviteReceived. The Friends object isn't
        // constructed by the time _Ready() runs on this node (autoload
        // ordering inside GameManager), so we hook it deferred.
        Callable.From(TrySubscribe).CallDeferred();
    }

    public override void _ExitTree()
    {
        // Only unsubscribes if TrySubscribe actually hooked in; otherwise there is no handler to
        // remove.
        if (_subscribed && GameManager.Instance?.Friends is { } f)
        {
            f.InviteReceived -= OnInviteReceived;
            _subscribed = false;
        }
    }

    private void TrySubscribe()
    {
        // Guards against a double subscription, which would open two dialogs per invite.
        if (_subscribed) return;
        var friends = GameManager.Instance?.Friends;
        if (friends == null)
        {
            // GameManager hasn't allocated FriendService yet — retry once the
            // tree is less busy. Cheap because Deferred calls are batched
            // per frame; we stop as soon as we subscribe.
            Callable.From(TrySubscribe).CallDeferred();
            return;
        }
        friends.InviteReceived += OnInviteReceived;
        _subscribed = true;
    }

    /// <summary>
    /// The IsInstanceValid check also covers a dialog freed outside CloseCurrent, which would
    /// otherwise block every later invite.
    /// </summary>
    private void OnInviteReceived(FriendInviteMessage invite)
    {
        // Already showing one — be polite, refuse this one. Otherwise we'd
        // pile dialogs on top of each other.
        if (_current != null && IsInstanceValid(_current))
        {
            GameManager.Instance.Friends.DeclineInvite(invite);
            return;
        }

        // Stored before Configure so the accept and decline callbacks always act on the invite
        // that opened this dialog.
        _currentInvite = invite;
        var dialogNode = InviteDialogScene.Instantiate<Control>();
        _overlay!.AddChild(dialogNode);
        _current = dialogNode;

        // A scene whose root does not implement IInviteDialog still counts as open and blocks
        // later invites until it is freed.
        if (dialogNode is IInviteDialog dialog)
        {
            dialog.Configure(invite, OnAccept, OnDecline);
        }
    }

    private void OnAccept()
    {
        // A second click after CloseCurrent finds no invite and does nothing, so each invite is
        // answered at most once.
        if (_currentInvite is not { } invite) return;
        // Clears state before the scene change, because QueueFree only removes the dialog at frame
        // end.
        CloseCurrent();
        GameManager.Instance.Friends.AcceptInvite(invite);
        // Hop into the waiting room.
        GetTree().ChangeSceneToFile("res://scenes/waiting_room/waiting_room.tscn");
    }

    private void OnDecline()
    {
        if (_currentInvite is not { } invite) return;
        CloseCurrent();
        GameManager.Instance.Friends.DeclineInvite(invite);
    }

    private void CloseCurrent()
    {
        if (_current != null && IsInstanceValid(_current))
        {
            _current.QueueFree();
        }
        _current = null;
        _currentInvite = null;
    }
}
