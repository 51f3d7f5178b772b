/*
 * Renders one player's seat as a Godot control: the nameplate, avatar, seat-coloured chrome, a
 * breathing turn ring, a turn countdown with a reserve bank and progress bar, a timed chat bubble,
 * offline, shield and target overlays, and an optional power inventory and dock. _Ready resolves
 * the scene-unique child nodes, then applies colour, chat side and the inactive state. After that,
 * each public setter stores its value and re-applies visuals only while the node is in the tree.
 * StartTurn loads the main and reserve counters. _Process drains the main counter first, then the
 * reserve, and calls RenderTurn each frame; RenderTurn writes the MM:SS text and bar fill and
 * switches the red warning pulse on or off. When this panel is the current scene root, test
 * buttons and key bindings drive the same public methods.
 */
using System.Threading.Tasks;
using Godot;

namespace Calbemex;

public partial class PlayerPanel : Control
{
    /// <summary>Which seat this panel shows: the local player (Me) or the opponent.</summary>
    public enum Side { Me, Opponent }

    /// <summary>
    /// Chooses the edge the chat bubble hangs from. ApplyChatSide turns it into box orientation,
    /// anchors, offsets and tail direction. ApplyDockSide also reads it: Left moves the power dock
    /// to the panel's left side.
    /// </summary>
    public enum ChatAnchorSide { Top, Bottom, Left, Right }

    /// <summary>
    /// Seat color. It drives the chrome border, the turn ring, the timer text
    /// and the time-bank fill. White / Black are the chess colors:
    /// <see cref="ColorFor"/> maps White to a light gray and Black to a slate
    /// gray. For those two, <see cref="CurrentAccentColor"/> uses the
    /// <i>other</i> chess color so the timer stays readable.
    /// </summary>
    public enum PlayerColor { Blue, Green, Red, Yellow, White, Black }

    [Export] public Side PanelSide { get; set; }
    [Export] public PlayerColor Color { get; set; }
    [Export] public ChatAnchorSide ChatSide { get; set; }
    /// <summary>
    /// Whether the time row stays visible while no turn runs. StartTurn shows the row regardless of
    /// this flag, and StopTurn falls back to it.
    /// </summary>
    [Export] public bool ShowTimeBank { get; set; }
    /// <summary>
    /// Read by SetActive to decide whether the ring shows. _Process only breathes a visible ring,
    /// so turning this off also stops the animation.
    /// </summary>
    [Export] public bool ShowTurnRing { get; set; } = true;
    /// <summary>
    /// When false, ShowChatBubble returns early and incoming messages are dropped.
    /// </summary>
    [Export] public bool ShowChat { get; set; } = true;
    [Export] public float TurnRingSpeed { get; set; } = 0.7f;

    /// <summary>
    /// Read only in _Ready to set the inline inventory's visibility.
    /// </summary>
    [Export] public bool ShowInventory { get; set; }

    /// <summary>
    /// Re-emitted with the slot index each time the inline PowerInventory raises SlotClicked, so
    /// listeners can connect to the panel instead of its child.
    /// </summary>
    [Signal]
    public delegate void PowerSlotClickedEventHandler(int slotIndex);

    // ---- Runtime state ----
    public string PlayerId { get; private set; } = "";
    /// <summary>
    /// Display string written by SetPlayer; when a positive level is given it already carries the
    /// suffix, e.g. "Name  Lv.12".
    /// </summary>
    public string PlayerName { get; private set; } = "";

    // ---- Node refs (unique nodes) ----
    private Label _name = null!;
    private AvatarDisplay _avatar = null!;
    private GlowFx _glow = null!;
    private Panel _chrome = null!;
    private Panel _chromeActive = null!;
    private TextureRect _turnRing = null!;
    private VBoxContainer _timeRow = null!;
    private Label _turnSeconds = null!;
    private ProgressBar _timeBank = null!;
    private BoxContainer _chatAnchor = null!;
    private PanelContainer _chatBubble = null!;
    private Label _chatLabel = null!;
    private ChatBubbleTail _chatTail = null!;
    private ColorRect _offlineOverlay = null!;
    /// <summary>
    /// Tween that hides the chat anchor after a delay. Each new message kills it and makes a new
    /// one, so an older message's timer never hides a newer bubble.
    /// </summary>
    private Tween? _chatTimer;
    /// <summary>
    /// Looping scale tween on the timer label while the warning is shown; StopPulse kills it and
    /// sets it back to null.
    /// </summary>
    private Tween? _pulseTween;
    /// <summary>
    /// Built on the first SetShieldActive call made in the tree, then reused by toggling Visible.
    /// </summary>
    private Panel? _shieldRing;
    /// <summary>
    /// Built on the first SetTargetable(true) call, then reused; it catches the click that raises
    /// PanelClicked.
    /// </summary>
    private Panel? _targetOverlay;

    /// <summary>
    /// Optional child. When the scene has no PowerInventory this stays null, and every inventory
    /// method below does nothing or returns an empty result.
    /// </summary>
    private PowerInventory? _inventory;
    private LocalPowerDock? _localPowerDock;
    /// <summary>
    /// May be null when the scene has no LocalPowerDock node.
    /// </summary>
    public LocalPowerDock? PowerDock => _localPowerDock;

    /// <summary>
    /// Mirrors the last SetActive made in the tree; _Process only breathes the ring while it is
    /// set.
    /// </summary>
    private bool _active;
    /// <summary>
    /// Stored even when the node is outside the tree, so the test toggle always flips from the last
    /// requested value.
    /// </summary>
    private bool _online = true;

    // ---- Turn / time-bank state ----
    private static readonly Color TurnWarningColor = new(1.0f, 0.32f, 0.28f, 1f);
    private float _turnRemaining;   // seconds left in the main turn
    private float _turnTotal;       // total seconds of the current turn
    private float _reserveRemaining; // seconds left in the reserve bank (after the turn runs out)
    private float _reserveTotal;
    private bool _inReserve;        // past the main turn → draining the reserve bank
    /// <summary>
    /// Set by StartTurn. It clears when both banks reach zero or StopTurn runs, and _Process only
    /// drains and renders while it is set.
    /// </summary>
    private bool _turnRunning;
    private bool _inWarning;        // past the warning threshold (time critical)
    private float _ringPulseTime;   // accumulates to breathe <see cref="_turnRing"/>'s opacity
    /// <summary>
    /// Its default matches Blue's colour at full alpha. ApplyColor replaces it with the seat accent
    /// at 0.85 alpha, and SetActive(false) restores the ring's tint to it.
    /// </summary>
    private Color _turnRingBaseTint = new(0.33f, 0.78f, 1f, 1f); // current accent; ring opacity breathes around this

    // ---- Reserve chip label ----
    private Label _reserveTag = null!; // the small "RESERVE" chip shown while draining reserve time
    private bool _reserveWarned; // emits the >99:59 unit-bug warning at most once per instance

    /// <summary>
    /// The accent colour for the timer text and the time-bank fill.
    /// For Blue/Green/Red/Yellow this is just <see cref="ColorFor"/> of the
    /// seat's own colour. For White/Black it returns the <b>other</b> chess
    /// colour instead, so the turn indicator stays readable.
    /// </summary>
    private Color CurrentAccentColor()
        => Color switch
        {
            PlayerColor.White => ColorFor(PlayerColor.Black),
            PlayerColor.Black => ColorFor(PlayerColor.White),
            _ => ColorFor(Color),
        };

    // ---------------------------------------------------------------------

    public override void _Ready()
    {
        // The "%" paths look up scene-unique nodes. These lookups expect each node to exist, while
        // the inventory and dock below use GetNodeOrNull and may be missing.
        _name = GetNode<Label>("%NameLabel");
        _avatar = GetNode<AvatarDisplay>("%AvatarDisplay");
        _glow = GetNode<GlowFx>("%GlowFx");
        _chrome = GetNode<Panel>("%Chrome");
        _chromeActive = GetNode<Panel>("%ChromeActive");
        _turnRing = GetNode<TextureRect>("%TurnRing");
        _timeRow = GetNode<VBoxContainer>("%TimeRow");
        _turnSeconds = GetNode<Label>("%TurnSeconds");
        _timeBank = GetNode<ProgressBar>("%TimeBank");
        _chatAnchor = GetNode<BoxContainer>("%ChatAnchor");
        _chatBubble = GetNode<PanelContainer>("%ChatBubble");
        _chatLabel = GetNode<Label>("%ChatLabel");
        // The tail is found by its plain child name under the chat anchor, not as a unique node.
        _chatTail = _chatAnchor.GetNode<ChatBubbleTail>("ChatTail");
        _offlineOverlay = GetNode<ColorRect>("%OfflineOverlay");
        _inventory = GetNodeOrNull<PowerInventory>("%PowerInventory");
        if (_inventory != null)
        {
            _inventory.Visible = ShowInventory;
            // Relays inventory clicks through this panel's own PowerSlotClicked signal.
            _inventory.SlotClicked += i => EmitSignal(SignalName.PowerSlotClicked, i);
        }
        _localPowerDock = GetNodeOrNull<LocalPowerDock>("%LocalPowerDock");
        if (_localPowerDock != null)
        {
            // Pre-tint the dock to the panel's current seat color.
            _localPowerDock.SetAccentColor(ColorFor(Color));
            // The dock's horizontal placement depends on ChatSide, so it is positioned as soon as
            // it is found.
            ApplyDockSide();
        }
        // A name longer than the nameplate gets ellipsized instead of
        // pushing the panel apart. Each time the label is resized, re-pick
        // a single font size (32 down to 20) that makes the name fit the
        // current width on one line, ellipsis only as a last resort;
        // re-done in SetPlayer for a name change.
        _name.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        // Deferred so the font size changes after the resize callback returns, not inside it.
        _name.Resized += () => Callable.From(AutoFitNameFont).CallDeferred();
        _reserveTag = GetNode<Label>("%ReserveTag");

        // ApplyColor must run before SetActive(false): the deactivate branch resets the ring's
        // Modulate to _turnRingBaseTint, which ApplyColor has just set for this seat.
        ApplyColor();
        ApplyChatSide();
        _timeRow.Visible = ShowTimeBank;
        // Starts inactive. Through StopTurn this also shows "00:00" and sets the time row back to
        // ShowTimeBank.
        SetActive(false);

        // True only when this panel is the root of the running scene, i.e. the scene was launched
        // by itself.
        if (IsStandaloneRun())
            SetupTestHarness();
    }

    public override void _Process(double delta)
    {
        // Breathe the active seat's ring: opacity + a slight scale.
        if (_active && _turnRing.Visible)
        {
            // pr swings between 0 and 1 as 0.5 + 0.5·sin(2t), one breath every π seconds (about
            // 3.1 s). Alpha maps to 0.45..1 and scale to 0.97..1.03. At t = 0, pr = 0.5, so alpha
            // is 0.725 and scale is 1.0.
            _ringPulseTime += (float)delta;
            float pr = 0.5f + 0.5f * Mathf.Sin(_ringPulseTime * 2f);
            float a = Mathf.Lerp(0.45f, 1f, pr);
            _turnRing.Modulate = new Color(_turnRingBaseTint.R, _turnRingBaseTint.G, _turnRingBaseTint.B, a);
            float scale = Mathf.Lerp(0.97f, 1.03f, pr);
            _turnRing.Scale = new Vector2(scale, scale);
        }

        // With no turn running, nothing below drains or re-renders; only the ring animation above
        // keeps going.
        if (!_turnRunning)
            return;

        if (!_inReserve)
        {
            // Clamped so a long frame cannot push the counter below zero.
            _turnRemaining = Mathf.Max(0f, _turnRemaining - (float)delta);
            if (_turnRemaining <= 0f)
            {
                // Switches banks without spending the rest of this frame's delta; the reserve
                // starts draining on the next frame.
                if (_reserveRemaining > 0f)
                    _inReserve = true;
                else
                {
                    // nothing left anywhere — time's up on this side
                    _turnRunning = false;
                    StopPulse();
                }
            }
        }
        else
        {
            // The reserve only drains after the main counter has reached zero and the _inReserve
            // flag was set.
            _reserveRemaining = Mathf.Max(0f, _reserveRemaining - (float)delta);
            if (_reserveRemaining <= 0f)
            {
                _turnRunning = false;
                StopPulse();
            }
        }

        // Also runs on the frame time runs out. Because _turnRunning is then false, RenderTurn
        // leaves the warning state and the timer returns to the accent colour.
        RenderTurn();
    }

    /// <summary>
    /// A null id becomes "", a blank or whitespace name becomes "—", and a level of zero or less
    /// adds no suffix. The label, avatar and font fit are only touched while in the tree; _Ready
    /// does not write PlayerName to the label.
    /// </summary>
    public void SetPlayer(string playerId, string playerName, string avatarConfig = "", int level = 0)
    {
        PlayerId = playerId ?? "";
        string baseName = string.IsNullOrWhiteSpace(playerName) ? "—" : playerName;
        // Level rides on the nameplate ("Name  Lv.12").
        PlayerName = level > 0 ? $"{baseName}  Lv.{level}" : baseName;
        if (IsInsideTree())
        {
            _name.Text = PlayerName;
            _avatar.SetAvatar(avatarConfig ?? "", false);
            Callable.From(AutoFitNameFont).CallDeferred();
        }
    }

    /// <summary>
    /// Picks a single font size so the nameplate text fits the label's current width on one line.
    /// It runs deferred after resizes and name changes.
    /// </summary>
    private void AutoFitNameFont()
    {
        // Nothing to measure without a name or a theme font.
        if (!IsInsideTree() || string.IsNullOrEmpty(_name.Text)) return;
        var font = _name.GetThemeFont("font");
        if (font == null) return;
        float maxW = _name.Size.X;
        // Before the first layout the label can have zero width, so the fit is queued again
        // instead of choosing a size for an unknown width.
        if (maxW <= 0)
        {
            Callable.From(AutoFitNameFont).CallDeferred();
            return;
        }
        const int minSize = 20;
        const int maxSize = 32;
        int chosen = minSize;
        // Tries 32, 30, 28 and so on down to 20, and keeps the first size whose unconstrained
        // single-line width fits. Example: at 200 px, if the text is 260 px at 32 and 198 px at
        // 24, size 24 is chosen. If nothing fits, 20 stays and TrimEllipsis cuts the text.
        for (int s = maxSize; s >= minSize; s -= 2)
        {
            float w = font.GetStringSize(_name.Text, HorizontalAlignment.Center, -1f, s).X;
            if (w <= maxW)
            {
                chosen = s;
                break;
            }
        }
        // The override stays until the next fit replaces it.
        _name.AddThemeFontSizeOverride("font_size", chosen);
    }

    public void SetActive(bool active)
    {
        // Outside the tree, the call returns before _active is stored.
        if (!IsInsideTree()) return;
        _active = active;
        _chromeActive.Visible = active;
        _glow.Visible = active;
        _turnRing.Visible = active && ShowTurnRing;

        // Clears what the breathing animation left on the ring (scale, alpha, phase), so the next
        // activation starts from rest. Deactivating also ends any running countdown.
        if (!active)
        {
            _turnRing.Rotation = 0;
            _turnRing.Scale = Vector2.One;
            _turnRing.Modulate = _turnRingBaseTint;
            _ringPulseTime = 0f;
            StopTurn();
        }
    }

    public void SetOnline(bool online)
    {
        // Stored before the tree check so later toggles see the requested state; the overlay only
        // updates in the tree.
        _online = online;
        if (!IsInsideTree()) return;
        _offlineOverlay.Visible = !online;
    }

    public void SetColor(PlayerColor color)
    {
        // The property is kept outside the tree, but the visuals are only re-applied here when
        // inside it.
        Color = color;
        if (!IsInsideTree()) return;
        ApplyColor();
    }

    public void SetChatSide(ChatAnchorSide side)
    {
        ChatSide = side;
        if (!IsInsideTree()) return;
        ApplyChatSide();
        // Re-applies the dock too, because its x-offsets depend on whether the chat is on the
        // Left.
        ApplyDockSide();
    }

    /// <summary>
    /// Passes the arrays straight to the inventory; does nothing when there is no inventory.
    /// </summary>
    public void RenderInventory(Texture2D?[] icons, Color[] tints)
    {
        _inventory?.Render(icons, tints);
    }

    public void SetInventoryInteractive(bool interactive)
    {
        _inventory?.SetInteractive(interactive);
    }

    public void SetSlotSelected(int slotIndex, bool selected)
    {
        _inventory?.SetSlotSelected(slotIndex, selected);
    }

    public void ClearSlotSelection()
    {
        _inventory?.ClearAllSelected();
    }

    /// <summary>
    /// Plays the per-slot power-gain roulette on this panel's power
    /// inventory and returns a Task that resolves once it has finished.
    /// Without an inventory the returned Task is already completed.
    /// </summary>
    public Task PlayPowerGainAsync(int slotIndex, Texture2D?[] rouletteIcons, Texture2D? finalIcon, Color finalTint)
    {
        // Returns a completed Task so callers can await this the same way whether or not an
        // inventory exists.
        if (_inventory == null) return Task.CompletedTask;
        return _inventory.PlayGainAsync(slotIndex, rouletteIcons, finalIcon, finalTint);
    }

    /// <summary>
    /// Null when there is no inventory.
    /// </summary>
    public PowerSlot? GetPowerSlot(int slotIndex) => _inventory?.GetSlot(slotIndex);

    /// <summary>
    /// Shows or hides a gold, 3 px, rounded border over the whole panel. MouseFilter Ignore lets
    /// clicks pass through to the controls below.
    /// </summary>
    public void SetShieldActive(bool active)
    {
        if (!IsInsideTree()) return;
        if (_shieldRing == null)
        {
            _shieldRing = new Panel
            {
                Name = "ShieldRing",
                MouseFilter = MouseFilterEnum.Ignore,
                Visible = false,
            };
            _shieldRing.SetAnchorsPreset(LayoutPreset.FullRect);
            var sb = new StyleBoxFlat
            {
                BgColor = new Color(0, 0, 0, 0),
                BorderColor = new Color(1f, 0.84f, 0.2f, 1f),
                BorderWidthLeft = 3, BorderWidthRight = 3,
                BorderWidthTop = 3, BorderWidthBottom = 3,
                CornerRadiusTopLeft = 8, CornerRadiusTopRight = 8,
                CornerRadiusBottomLeft = 8, CornerRadiusBottomRight = 8,
            };
            _shieldRing.AddThemeStyleboxOverride("panel", sb);
            // Added as the last child, so it draws above the panel's existing children.
            AddChild(_shieldRing);
        }
        _shieldRing.Visible = active;
    }

    private void ApplyChatSide()
    {
        // Top and Bottom stack the bubble and tail vertically; Left and Right stack them
        // horizontally.
        bool vertical = ChatSide == ChatAnchorSide.Top || ChatSide == ChatAnchorSide.Bottom;
        _chatAnchor.Vertical = vertical;

        // The tail must sit between the bubble and the panel. For Bottom and Right it comes first;
        // for Top and Left the bubble comes first. Only the child that is out of order is moved to
        // index 0.
        int bubbleIdx = _chatAnchor.GetChildren().IndexOf(_chatBubble);
        int tailIdx = _chatAnchor.GetChildren().IndexOf(_chatTail);
        bool tailOnTop = ChatSide == ChatAnchorSide.Bottom || ChatSide == ChatAnchorSide.Right;
        if (tailOnTop && bubbleIdx < tailIdx)
            _chatAnchor.MoveChild(_chatTail, 0);
        else if (!tailOnTop && tailIdx < bubbleIdx)
            _chatAnchor.MoveChild(_chatBubble, 0);

        // Resets the anchors to a known preset before the explicit anchors and offsets below
        // override them.
        _chatAnchor.SetAnchorsPreset(LayoutPreset.TopLeft);

        switch (ChatSide)
        {
            // Spans the panel width plus 30 px on each side, in a 158 px band that ends 2 px above
            // the panel. End alignment presses the bubble and tail down against the panel.
            case ChatAnchorSide.Top:
                _chatAnchor.AnchorLeft = 0f;
                _chatAnchor.AnchorRight = 1f;
                _chatAnchor.AnchorTop = 0f;
                _chatAnchor.AnchorBottom = 0f;
                _chatAnchor.OffsetLeft = -30f;
                _chatAnchor.OffsetRight = 30f;
                _chatAnchor.OffsetTop = -160f;
                _chatAnchor.OffsetBottom = -2f;
                _chatAnchor.Alignment = BoxContainer.AlignmentMode.End;
                _chatTail.CustomMinimumSize = new Vector2(18f, 10f);
                _chatTail.Direction = ChatBubbleTail.TailDirection.Down;
                _chatTail.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
                _chatTail.SizeFlagsVertical = SizeFlags.Fill;
                break;
            // Mirror of Top: a band starting 2 px below the panel, with Begin alignment pulling
            // the tail up against it.
            case ChatAnchorSide.Bottom:
                _chatAnchor.AnchorLeft = 0f;
                _chatAnchor.AnchorRight = 1f;
                _chatAnchor.AnchorTop = 1f;
                _chatAnchor.AnchorBottom = 1f;
                _chatAnchor.OffsetLeft = -30f;
                _chatAnchor.OffsetRight = 30f;
                _chatAnchor.OffsetTop = 2f;
                _chatAnchor.OffsetBottom = 160f;
                _chatAnchor.Alignment = BoxContainer.AlignmentMode.Begin;
                // Vertical layouts use an 18×10 tail, wide across and short along the stacking
                // axis; horizontal layouts swap this to 10×18.
                _chatTail.CustomMinimumSize = new Vector2(18f, 10f);
                _chatTail.Direction = ChatBubbleTail.TailDirection.Up;
                _chatTail.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
                _chatTail.SizeFlagsVertical = SizeFlags.Fill;
                break;
            // A 218 px column ending 2 px left of the panel and inset 40 px from its top and
            // bottom. End alignment keeps the tail against the panel.
            case ChatAnchorSide.Left:
                _chatAnchor.AnchorLeft = 0f;
                _chatAnchor.AnchorRight = 0f;
                _chatAnchor.AnchorTop = 0f;
                _chatAnchor.AnchorBottom = 1f;
                _chatAnchor.OffsetLeft = -220f;
                _chatAnchor.OffsetRight = -2f;
                _chatAnchor.OffsetTop = 40f;
                _chatAnchor.OffsetBottom = -40f;
                _chatAnchor.Alignment = BoxContainer.AlignmentMode.End;
                _chatTail.CustomMinimumSize = new Vector2(10f, 18f);
                _chatTail.Direction = ChatBubbleTail.TailDirection.Right;
                _chatTail.SizeFlagsHorizontal = SizeFlags.Fill;
                _chatTail.SizeFlagsVertical = SizeFlags.ShrinkCenter;
                break;
            // Mirror of Left on the right edge, with Begin alignment.
            case ChatAnchorSide.Right:
                _chatAnchor.AnchorLeft = 1f;
                _chatAnchor.AnchorRight = 1f;
                _chatAnchor.AnchorTop = 0f;
                _chatAnchor.AnchorBottom = 1f;
                _chatAnchor.OffsetLeft = 2f;
                _chatAnchor.OffsetRight = 220f;
                _chatAnchor.OffsetTop = 40f;
                _chatAnchor.OffsetBottom = -40f;
                _chatAnchor.Alignment = BoxContainer.AlignmentMode.Begin;
                _chatTail.CustomMinimumSize = new Vector2(10f, 18f);
                _chatTail.Direction = ChatBubbleTail.TailDirection.Left;
                _chatTail.SizeFlagsHorizontal = SizeFlags.Fill;
                _chatTail.SizeFlagsVertical = SizeFlags.ShrinkCenter;
                break;
        }
    }

    /// <summary>
    /// Pins the dock to the panel's bottom edge, 332 px tall and 120 px wide. Only Left chat puts
    /// it on the left (x from -136 to -16). Top, Bottom and Right all place it at x 216 to 336.
    /// </summary>
    private void ApplyDockSide()
    {
        if (_localPowerDock == null) return;
        _localPowerDock.AnchorTop = 1f;
        _localPowerDock.AnchorBottom = 1f;
        _localPowerDock.OffsetTop = -332f;
        _localPowerDock.OffsetBottom = 0f;
        if (ChatSide == ChatAnchorSide.Left)
        {
            _localPowerDock.OffsetLeft = -136f;
            _localPowerDock.OffsetRight = -16f;
        }
        else
        {
            _localPowerDock.OffsetLeft = 216f;
            _localPowerDock.OffsetRight = 336f;
        }
    }

    public void SetTimeBank(float remaining, float total)
    {
        if (!IsInsideTree()) return;
        // Writes the same 0..1 fraction RenderTurn uses. A total of zero or less shows an empty
        // bar; for example (0.6, 1) gives 0.6.
        float norm = total > 0f ? Mathf.Clamp(remaining / total, 0f, 1f) : 0f;
        _timeBank.Value = norm;
    }

    public void SetTimeBankVisible(bool show)
    {
        ShowTimeBank = show;
        if (!IsInsideTree()) return;
        // The row stays visible while a turn is running, even if hiding was requested.
        _timeRow.Visible = show || _turnRunning;
    }

    /// <summary>
    /// Main turn only, with no reserve bank.
    /// </summary>
    public void StartTurn(float seconds) => StartTurn(seconds, 0f);

    /// <summary>
    /// Starts this player's turn: the main turn countdown drains
    /// <paramref name="seconds"/> first, then any time left in
    /// <paramref name="reserveSeconds"/> drains once the main turn runs out
    /// (a per-time-bank reserve). Long values are allowed — the
    /// display just clamps at <c>99:59</c> — and are noted
    /// with a one-time warning so a stray upstream milliseconds-as-seconds
    /// bug is easier to spot.
    /// </summary>
    public void StartTurn(float seconds, float reserveSeconds)
    {
        // The threshold is 99·60 = 5940 seconds. The warning is pushed at most once per panel
        // instance.
        if (reserveSeconds > 99f * 60f && !_reserveWarned)
        {
            _reserveWarned = true;
            GD.PushWarning($"PlayerPanel[{Color}]: reserve {reserveSeconds:F0}s exceeds 99:59; display will clamp. Check for a milliseconds-as-seconds unit bug upstream.");
        }
        // A turn length of zero or less falls back to 30 seconds; a negative reserve becomes 0.
        _turnTotal = seconds > 0f ? seconds : 30f;
        _turnRemaining = _turnTotal;
        _reserveTotal = Mathf.Max(0f, reserveSeconds);
        _reserveRemaining = _reserveTotal;
        _inReserve = false;
        _turnRunning = true;
        _inWarning = false;
        // Clears any pulse and warning left from a previous turn, so RenderTurn can enter the
        // warning state again from scratch.
        StopPulse();
        if (IsInsideTree())
        {
            _timeRow.Visible = true;
            // Resets the text and bar to the accent, since the previous turn may have ended in the
            // red warning colour.
            _turnSeconds.AddThemeColorOverride("font_color", CurrentAccentColor());
            ApplyTimeBankFillColor(CurrentAccentColor());
            RenderTurn();
        }
    }

    /// <summary>
    /// Replaces the remaining-reserve figure mid-turn — used when the
    /// upstream info frame reports a different number than the optimistic
    /// local countdown. Also raises the reserve denominator if the new
    /// figure is larger than the one set at Start, so the progress bar
    /// doesn't stay clamped at 100% on a stale value.
    /// </summary>
    public void SetReserveTime(float remaining)
    {
        // Negative figures clamp to 0. Example: starting with 300 s, a report of 420 raises the
        // total to 420 (bar at 1.0), while a report of 120 keeps 300 (bar at 0.4 once the reserve
        // is draining). This does not switch banks.
        _reserveRemaining = Mathf.Max(0f, remaining);
        if (_reserveTotal <= 0f || _reserveRemaining > _reserveTotal)
            _reserveTotal = _reserveRemaining;
        if (IsInsideTree() && _turnRunning) RenderTurn();
    }

    /// <summary>
    /// The counters are cleared before the tree check, so a stop outside the tree still halts
    /// _Process draining. The reserve figures are left as they were.
    /// </summary>
    public void StopTurn()
    {
        _turnRunning = false;
        _turnRemaining = 0f;
        _inReserve = false;
        _inWarning = false;
        StopPulse();
        if (!IsInsideTree()) return;
        _timeRow.Visible = ShowTimeBank;
        _turnSeconds.Text = "00:00";
        _reserveTag.Visible = false;
        _turnSeconds.AddThemeColorOverride("font_color", CurrentAccentColor());
        _turnSeconds.Modulate = Colors.White;
        _turnSeconds.Scale = Vector2.One;
        _timeBank.Value = 0;
        ApplyTimeBankFillColor(CurrentAccentColor());
    }

    private void RenderTurn()
    {
        // Shows whichever bank is draining; the bar is that bank's fraction left.
        float remaining = _inReserve ? _reserveRemaining : _turnRemaining;
        float total = _inReserve ? _reserveTotal : _turnTotal;
        _turnSeconds.Text = FormatClampedMmSs(remaining);
        _timeBank.Value = total > 0f ? remaining / total : 0f;
        _reserveTag.Visible = _inReserve;

        // The warning threshold scales with whichever bank is draining:
        // bigger of (a third of turn, 5s) for the main turn; bigger of
        // (20% of reserve, 60s) for the reserve itself (always at least
        // a full minute of heads-up before reserves run out).
        float warnThreshold = _inReserve
            ? Mathf.Max(60f, total * 0.2f)
            : Mathf.Max(5f, total * 0.33f);
        // Examples: a 30 s turn warns at max(5, 9.9) = 9.9 s, and a 5 s turn at 5 s, i.e. right
        // away. A 300 s reserve warns at max(60, 60) = 60 s. Moving from an empty main turn into a
        // large reserve jumps above the threshold, so the warning clears and returns later.
        bool entering = _turnRunning && remaining <= warnThreshold;
        if (entering && !_inWarning)
        {
            _inWarning = true;
            _turnSeconds.AddThemeColorOverride("font_color", TurnWarningColor);
            ApplyTimeBankFillColor(TurnWarningColor);
            StartPulse();
        }
        else if (!entering && _inWarning)
        {
            _inWarning = false;
            _turnSeconds.AddThemeColorOverride("font_color", CurrentAccentColor());
            ApplyTimeBankFillColor(CurrentAccentColor());
            StopPulse();
        }
    }

    /// <summary>
    /// Loops without end: the label grows to 1.18× over 0.35 s and shrinks back over 0.35 s with
    /// sine easing. Any earlier pulse is killed first so two loops never stack.
    /// </summary>
    private void StartPulse()
    {
        StopPulse();
        _pulseTween = CreateTween().SetLoops();
        _pulseTween.SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.InOut);
        _pulseTween.TweenProperty(_turnSeconds, "scale", new Vector2(1.18f, 1.18f), 0.35f);
        _pulseTween.TweenProperty(_turnSeconds, "scale", Vector2.One, 0.35f);
    }

    private void StopPulse()
    {
        _pulseTween?.Kill();
        _pulseTween = null;
        // Restores the label scale, which a killed tween may have left partway through.
        if (IsInsideTree()) _turnSeconds.Scale = Vector2.One;
    }

    /// <summary>
    /// Formats seconds as <c>MM:SS</c> but clamps at <c>99:59</c>, so each
    /// segment stays exactly two digits wide instead of overflowing the
    /// fixed-width cell.
    /// </summary>
    private static string FormatClampedMmSs(float seconds)
    {
        // Rounds up, so 0.2 s shows 00:01 and 00:00 appears only at zero. Example: 75.3 → 76 →
        // "01:16". The cap is 5999 s, so 7200 shows "99:59".
        int total = (int)Mathf.Ceil(Mathf.Max(0f, seconds));
        const int cap = (99 * 60) + 59;
        if (total > cap) total = cap;
        return $"{total / 60:D2}:{total % 60:D2}";
    }

    private void ApplyTimeBankFillColor(Color c)
    {
        // Works on a duplicate and sets it as an override, so recolouring does not change the
        // shared theme StyleBox other bars may use. Without a flat fill, nothing happens.
        var sb = _timeBank.GetThemeStylebox("fill") as StyleBoxFlat;
        if (sb == null) return;
        var copy = (StyleBoxFlat)sb.Duplicate();
        copy.BgColor = c;
        _timeBank.AddThemeStyleboxOverride("fill", copy);
    }

    public void ShowChatBubble(string message, float seconds = 3f)
    {
        if (!IsInsideTree() || !ShowChat) return;
        // A null message shows as empty text; outside the tree or with ShowChat off, the call has
        // no effect.
        _chatLabel.Text = message ?? "";
        _chatAnchor.Visible = true;
        // Replaces any pending hide, so the new message gets its full duration.
        _chatTimer?.Kill();
        _chatTimer = CreateTween();
        _chatTimer.TweenInterval(seconds);
        _chatTimer.TweenCallback(Callable.From(() => _chatAnchor.Visible = false));
    }

    private void ApplyColor()
    {
        var color = ColorFor(Color);
        bool chess = Color == PlayerColor.White || Color == PlayerColor.Black;
        // White/Black take the other chess colour as the accent for the chrome
        // border, the turn ring and the time-bank fill.
        Color accent = chess ? ColorFor(Color == PlayerColor.White ? PlayerColor.Black : PlayerColor.White) : color;

        // Each StyleBox is duplicated before editing, so the theme resource shared with other
        // panels stays unchanged.
        if (_chromeActive.GetThemeStylebox("panel") is StyleBoxFlat activeSb)
        {
            var sb = (StyleBoxFlat)activeSb.Duplicate();
            sb.BorderColor = accent;
            if (chess) sb.BgColor = color;
            _chromeActive.AddThemeStyleboxOverride("panel", sb);
        }
        if (_chrome.GetThemeStylebox("panel") is StyleBoxFlat chromeSb)
        {
            var sb = (StyleBoxFlat)chromeSb.Duplicate();
            sb.BorderColor = accent;
            sb.BorderWidthLeft = 2;
            sb.BorderWidthTop = 2;
            sb.BorderWidthRight = 2;
            // The 8 px bottom border is thicker than the 2 px on the other sides.
            sb.BorderWidthBottom = 8;
            if (chess) sb.BgColor = color;
            _chrome.AddThemeStyleboxOverride("panel", sb);
        }

        // Fixes the ring tint at 0.85 alpha; _Process keeps this RGB and varies only the alpha
        // around it.
        _turnRingBaseTint = new Color(accent.R, accent.G, accent.B, 0.85f);
        _turnRing.Modulate = _turnRingBaseTint;

        if (_timeBank.GetThemeStylebox("fill") is StyleBoxFlat fillSb)
        {
            var copy = (StyleBoxFlat)fillSb.Duplicate();
            copy.BgColor = accent;
            _timeBank.AddThemeStyleboxOverride("fill", copy);
        }

        // Red maps to the Purple glow. Blue, White and Black all fall through to Blue.
        _glow.Variant = Color switch
        {
            PlayerColor.Green => GlowFx.GlowVariant.Green,
            PlayerColor.Red => GlowFx.GlowVariant.Purple,
            PlayerColor.Yellow => GlowFx.GlowVariant.Gold,
            _ => GlowFx.GlowVariant.Blue,
        };

        // Re-tint the dock to match the panel's seat colour.
        _localPowerDock?.SetAccentColor(color);
    }

    /// <summary>
    /// Shared colour table for all seat colours. Unknown values fall back to the Blue colour.
    /// </summary>
    private static Color ColorFor(PlayerColor c) => c switch
    {
        PlayerColor.Blue => new Color(0.33f, 0.78f, 1.00f, 1f),
        PlayerColor.Green => new Color(0.38f, 0.85f, 0.45f, 1f),
        PlayerColor.Red => new Color(0.96f, 0.35f, 0.38f, 1f),
        PlayerColor.Yellow => new Color(1.00f, 0.82f, 0.24f, 1f),
        // White / Black are chess colours — White is a light gray and
        // Black a slate gray (see <see cref="CurrentAccentColor"/> for how
        // the timer swaps to the other chess colour in these two cases).
        PlayerColor.White => new Color(0.7529412f, 0.7490196f, 0.7490196f, 1f),
        PlayerColor.Black => new Color(0.3764706f, 0.4117647f, 0.5372549f, 1f),
        _ => new Color(0.33f, 0.78f, 1.00f, 1f),
    };

    private bool IsStandaloneRun() => GetTree().CurrentScene == this;

    private void SetupTestHarness()
    {
        // Fills the panel with sample data and starts a 30 s active turn with a long chat bubble
        // so every part is visible.
        SetPlayer("test", "بازیکن نمونه", "", 0);
        var harness = GetNode<GridContainer>("%TestHarness");
        harness.Visible = true;

        SetActive(true);
        StartTurn(30f);
        ShowChatBubble("سلام دوست من! بازی خوبی داریم، موفق باشی!", 60f);

        // Each sample icon loads only if the resource exists; otherwise that slot is null. The
        // third slot is always empty.
        Texture2D? shield = ResourceLoader.Exists("res://assets/game/powers/power_shield.png")
            ? GD.Load<Texture2D>("res://assets/game/powers/power_shield.png") : null;
        Texture2D? tornado = ResourceLoader.Exists("res://assets/game/powers/power_tornado.png")
            ? GD.Load<Texture2D>("res://assets/game/powers/power_tornado.png") : null;
        var sampleIcons = new Texture2D?[] { shield, tornado, null };
        var sampleTints = new[] { new Color(0.6f, 0.8f, 1f), new Color(0.75f, 0.9f, 1f), Colors.White };
        var sampleNames = new[] { "Shield", "Tornado", "" };
        if (_localPowerDock != null)
        {
            _localPowerDock.Render(sampleIcons, sampleTints);
            _localPowerDock.SetActive(true);
            // Clicking a named slot selects only that slot and shows a toast; clicking the empty
            // slot does nothing. This handler is added next to _Ready's forwarder, so inline
            // clicks also emit PowerSlotClicked.
            _localPowerDock.SlotClicked += i =>
            {
                if (string.IsNullOrEmpty(sampleNames[i])) return;
                _localPowerDock.ClearAllSelected();
                _localPowerDock.SetSlotSelected(i, true);
                DialogManager.Instance?.Toast("Dock: " + sampleNames[i], ToastType.Info);
            };
        }
        if (_inventory != null)
        {
            _inventory.Visible = true;
            _inventory.SetInteractive(true);
            _inventory.Render(sampleIcons, sampleTints);
            _inventory.SlotClicked += i =>
            {
                if (string.IsNullOrEmpty(sampleNames[i])) return;
                _inventory.ClearAllSelected();
                _inventory.SetSlotSelected(i, true);
                DialogManager.Instance?.Toast("Inline: " + sampleNames[i], ToastType.Info);
            };
        }

        // The labels name the keys that _UnhandledInput binds to the same actions.
        AddTestButton(harness, "Toggle Active (1)", () => SetActive(!_active));
        AddTestButton(harness, "Toggle Online (2)", () => SetOnline(!_online));
        AddTestButton(harness, "Color Blue (3)", () => SetColor(PlayerColor.Blue));
        AddTestButton(harness, "Color Green (4)", () => SetColor(PlayerColor.Green));
        AddTestButton(harness, "Color Red (5)", () => SetColor(PlayerColor.Red));
        AddTestButton(harness, "Color Yellow (6)", () => SetColor(PlayerColor.Yellow));
        AddTestButton(harness, "Chat Bubble (7)", () => ShowChatBubble("سلام! :)", 3f));
        AddTestButton(
            harness,
            "Toggle TimeBank (8)",
            () =>
            {
                SetTimeBankVisible(!ShowTimeBank);
                if (ShowTimeBank)
                    SetTimeBank(0.6f, 1f);
            });
        AddTestButton(
            harness,
            "Long Chat (9)",
            () => ShowChatBubble(
                "سلام دوست من! بازی خوبی داریم، موفق باشی!",
                3f));
        AddTestButton(harness, "Cycle Chat Side (0)", CycleChatSide);
        AddTestButton(
            harness,
            "Start Turn 30s (T)",
            () =>
            {
                SetActive(true);
                StartTurn(30f);
            });
        AddTestButton(
            harness,
            "Start Turn 5s + 5min Reserve (R)",
            () =>
            {
                SetActive(true);
                StartTurn(5f, 300f);
            });
        AddTestButton(harness, "Stop Turn (Y)", StopTurn);
        AddTestButton(
            harness,
            "Toggle Dock Active (D)",
            () => _localPowerDock?.SetActive(!_localPowerDock.IsActive));
        // Clears by rendering three null icons with default colours.
        AddTestButton(harness, "Clear Dock (E)", () => _localPowerDock?.Render(new Texture2D?[3], new Color[3]));
        AddTestButton(
            harness,
            "Toggle Inline Inventory (I)",
            () => { if (_inventory != null) _inventory.Visible = !_inventory.Visible; });
        AddTestButton(harness, "Render Inline Powers (F)", () => _inventory?.Render(sampleIcons, sampleTints));
        AddTestButton(harness, "Clear Inline Powers (G)", () => _inventory?.Render(new Texture2D?[3], new Color[3]));
    }
    private void CycleChatSide()
    {
        // Cycles Top → Bottom → Left → Right → Top through the enum order.
        ChatSide = (ChatAnchorSide)(((int)ChatSide + 1) % 4);
        ApplyChatSide();
        ShowChatBubble($"{ChatSide}: سلام دوست من!", 5f);
    }

    private static void AddTestButton(GridContainer parent, string label, System.Action onPressed)
    {
        // The lambda wraps the action so any System.Action can be attached to Pressed.
        var b = new Button { Text = label };
        b.Pressed += () => onPressed();
        parent.AddChild(b);
    }

    /// <summary>
    /// Turning it on shows a red translucent overlay with MouseFilter Stop. It takes mouse input
    /// over the panel and raises PanelClicked; turning it off only hides it.
    /// </summary>
    public void SetTargetable(bool on)
    {
        if (!IsInsideTree()) return;
        if (on)
        {
            if (_targetOverlay == null)
            {
                _targetOverlay = new Panel
                {
                    Name = "TargetOverlay",
                    MouseFilter = MouseFilterEnum.Stop,
                    Visible = false,
                };
                _targetOverlay.SetAnchorsPreset(LayoutPreset.FullRect);
                var sb = new StyleBoxFlat
                {
                    BgColor = new Color(1f, 0.3f, 0.3f, 0.18f),
                    BorderColor = new Color(1f, 0.3f, 0.3f, 0.85f),
                    BorderWidthLeft = 3, BorderWidthRight = 3,
                    BorderWidthTop = 3, BorderWidthBottom = 3,
                    CornerRadiusTopLeft = 8, CornerRadiusTopRight = 8,
                    CornerRadiusBottomLeft = 8, CornerRadiusBottomRight = 8,
                };
                _targetOverlay.AddThemeStyleboxOverride("panel", sb);
                // Connected once, when the overlay is built, so repeated SetTargetable(true) calls
                // do not add more handlers.
                _targetOverlay.GuiInput += _OnTargetOverlayInput;
                AddChild(_targetOverlay);
            }
            _targetOverlay.Visible = true;
        }
        else
        {
            if (_targetOverlay != null) _targetOverlay.Visible = false;
        }
    }

    /// <summary>
    /// Raised when the player left-clicks this panel while it is targetable.
    /// </summary>
    [Signal]
    public delegate void PanelClickedEventHandler();

    private void _OnTargetOverlayInput(InputEvent @event)
    {
        // Reacts to the left-button press only, not the release. Marking the input handled stops
        // it reaching other nodes.
        if (@event is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left && mb.Pressed)
        {
            EmitSignal(SignalName.PanelClicked);
            GetViewport().SetInputAsHandled();
        }
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        // The key bindings only work when the panel runs as its own scene. Held keys repeat,
        // because echo events also report Pressed.
        if (!IsStandaloneRun()) return;
        if (@event is not InputEventKey key || !key.Pressed) return;

        switch (key.Keycode)
        {
            case Key.Key1: SetActive(!_active); break;
            case Key.Key2: SetOnline(!_online); break;
            case Key.Key3: SetColor(PlayerColor.Blue); break;
            case Key.Key4: SetColor(PlayerColor.Green); break;
            case Key.Key5: SetColor(PlayerColor.Red); break;
            case Key.Key6: SetColor(PlayerColor.Yellow); break;
            case Key.Key7: ShowChatBubble("سلام! :)", 3f); break;
            case Key.Key8: SetTimeBankVisible(!ShowTimeBank); if (ShowTimeBank) SetTimeBank(0.6f, 1f); break;
            case Key.Key9: ShowChatBubble("سلام دوست من! بازی خوبی داریم، موفق باشی!", 3f); break;
            case Key.Key0: CycleChatSide(); break;
            case Key.T: SetActive(true); StartTurn(30f); break;
            case Key.R: SetActive(true); StartTurn(5f, 300f); break;
            case Key.Y: StopTurn(); break;
        }
    }
}
