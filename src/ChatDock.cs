using System;
using Godot;
using SilverArc.Messages;

namespace Calbemex;

/// <summary>
/// Slide-out chat dock — embedded inside the match scene at the right
/// edge. Toggled open/close from the top chat tile; closed by default.
/// Bubble controls live in dedicated scenes
/// (<c>overlays/chat_bubble_me.tscn</c>,
/// <c>overlays/chat_bubble_opp.tscn</c>) and are instantiated per
/// message — no runtime layout building here.
/// </summary>
public partial class ChatDock : Control
{
    /// <summary>
    /// The scenes load once per type, when the class is first used, and are shared by every dock
    /// instance.
    /// </summary>
    private static readonly PackedScene BubbleMeScene =
        GD.Load<PackedScene>("res://scenes/match/overlays/chat_bubble_me.tscn");
    private static readonly PackedScene BubbleOppScene =
        GD.Load<PackedScene>("res://scenes/match/overlays/chat_bubble_opp.tscn");

    private Button _close = null!;
    private VBoxContainer _log = null!;
    private CenterContainer _emptyWrap = null!;
    private Button _emptyState = null!;
    private LineEdit _input = null!;
    private Button _send = null!;
    private ScrollContainer _scroll = null!;

    private bool _bound;

    public override void _Ready()
    {
        _close = GetNode<Button>("%Close");
        _log = GetNode<VBoxContainer>("%Log");
        _emptyWrap = GetNode<CenterContainer>("%EmptyStateWrap");
        _emptyState = GetNode<Button>("%EmptyState");
        _input = GetNode<LineEdit>("%Input");
        _send = GetNode<Button>("%Send");
        _scroll = _log.GetParent<ScrollContainer>();

        _close.Pressed += OnClose;
        _send.Pressed += OnSend;
        _emptyState.Pressed += OnEmptyStatePressed;
        // Pressing Enter in the input takes the same path as the Send button, so trimming and the
        // empty check apply to both.
        _input.TextSubmitted += _ => OnSend();

        if (GameManager.Instance is not null)
        {
            GameManager.Instance.Chat.MessageReceived += OnMessageReceived;
            _bound = true;
        }

        UpdateEmptyState();

        // Standalone-scene testing: when the .tscn is the running scene
        // (editor F6 / debugger F5 directly on chat_dock.tscn) seed two
        // sample bubbles so the layout is exercisable without the match.
        if (GetTree().CurrentScene == this)
        {
            SeedStandaloneBubbles();
        }
    }

    public override void _ExitTree()
    {
        if (_bound)
        {
            // _bound is only set when the handler was attached in _Ready, so this unsubscribe
            // never runs against an instance that was null at startup.
            GameManager.Instance!.Chat.MessageReceived -= OnMessageReceived;
        }
    }

    public void Toggle()
    {
        Visible = !Visible;
    }

    private void OnClose()
    {
        Visible = false;
    }

    private void OnEmptyStatePressed()
    {
        // Friendly prompt — clicking the placeholder simply focuses the
        // input so the player can start typing right away.
        _input.GrabFocus();
    }

    private void OnSend()
    {
        var text = _input.Text?.Trim();
        // Whitespace-only input trims to empty and is dropped before any sound, bubble or network
        // send.
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        AudioManager.Instance.PlaySfx("res://assets/audio/sfx/chat_sent.ogg");
        var displayName = GameManager.Instance?.MyDisplayName;
        if (string.IsNullOrEmpty(displayName))
        {
            displayName = "شما";
        }

        // The local bubble is appended before the message is sent and does not wait for any echo
        // or acknowledgement from the chat service.
        AppendMeBubble(displayName, text, DateTime.Now);
        _input.Text = "";
        GameManager.Instance?.Chat.SendChatMessage(text);

        // Close the dock optimistically — chat isn't load-bearing for
        // the turn loop. The opp's incoming message still appends to
        // the (now hidden) log.
        Visible = false;
    }

    private void OnMessageReceived(ChatMessageData msg)
    {
        AudioManager.Instance.PlaySfx("res://assets/audio/sfx/chat_received.ogg");
        // A missing sender name falls back to a fixed label, and the timestamp is local receipt
        // time rather than a value carried in the message.
        var username = string.IsNullOrEmpty(msg.SenderName) ? "حریف" : msg.SenderName;
        AppendOppBubble(username, msg.Message, DateTime.Now);
    }

    public void AppendMeBubble(string username, string message, DateTime timestamp)
    {
        var bubble = BubbleMeScene.Instantiate<HBoxContainer>();
        PopulateBubble(bubble, username, message, timestamp, isOpp: false);
        _log.AddChild(bubble);
        UpdateEmptyState();
        ScrollToBottom();
    }

    public void AppendOppBubble(string username, string message, DateTime timestamp)
    {
        var bubble = BubbleOppScene.Instantiate<HBoxContainer>();
        PopulateBubble(bubble, username, message, timestamp, isOpp: true);
        _log.AddChild(bubble);
        UpdateEmptyState();
        ScrollToBottom();
    }

    private static void PopulateBubble(
        HBoxContainer bubble,
        string username,
        string message,
        DateTime timestamp,
        bool isOpp
    )
    {
        // These node paths must match the structure of both bubble scenes; a renamed node makes
        // GetNode fail when a message arrives.
        var col = bubble.GetNode("Bubble/Col");
        col.GetNode<Label>("Header/Username").Text = username;
        col.GetNode<Label>("Header/Time").Text = timestamp.ToString("HH:mm");
        col.GetNode<Label>("Message").Text = message;

        // Fixed placeholder avatars so both sides of the bubble render
        // without depending on a live profile lookup.
        bubble.GetNode<AvatarDisplay>("Avatar").SetConfig(
            isOpp
                ? "female|sleepy_eyes|sports_jersey_medal"
                : "male|happy_smile|hoodie_white"
        );
    }

    private void UpdateEmptyState()
    {
        // Any child of the log counts as a message, so the empty placeholder and the scroll area
        // are always shown exclusively.
        var hasMessages = _log.GetChildCount() > 0;
        _emptyWrap.Visible = !hasMessages;
        _scroll.Visible = hasMessages;
    }

    private void ScrollToBottom()
    {
        // The ScrollContainer's v-scroll max isn't stable until the
        // next layout pass, so the deferred call lands after the
        // bubble has actually been measured.
        CallDeferred(MethodName.DoScrollToBottom);
    }

    private void DoScrollToBottom()
    {
        var bar = _scroll.GetVScrollBar();
        // MaxValue is a double and ScrollVertical is an int, so the cast truncates. Scrolling to
        // the maximum pins the view to the newest bubble.
        _scroll.ScrollVertical = (int)bar.MaxValue;
    }

    private void SeedStandaloneBubbles()
    {
        // Mirrors the runtime feed so the standalone preview exercises
        // both sides of the conversation.
        AppendMeBubble("player_one", "Hello World!", DateTime.Now.AddMinutes(-7));
        AppendOppBubble("حریف", "Hello World!", DateTime.Now.AddMinutes(-2));
    }
}
