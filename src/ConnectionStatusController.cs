using Godot;

namespace Calbemex;

/// <summary>
/// Non-blocking connection status popup. Drives three states (Connecting / Reconnecting / Failed)
/// on the existing <c>StatusPopup</c> scene. Show/hide is event-driven only; this controller owns
/// no polling and no state other than what is needed to drive the cycling message timer.
///
/// State transitions and minimum display time:
/// <list type="bullet">
/// <item><c>ShowConnecting</c> shows the popup as Connecting and starts cycling messages every 2 s.</item>
/// <item><c>ShowReconnecting</c> stays visible, swaps to Reconnecting, and ensures the icon pulses.</item>
/// <item><c>ShowFailed</c> swaps to Failed and reveals the retry button; icon stops pulsing.</item>
/// <item><c>HidePopup</c> is deferred until the popup has been shown for at least 1200 ms, then fades out.</item>
/// </list>
/// Message cycling is driven by <c>_Process(delta)</c>.
/// </summary>
public partial class ConnectionStatusController : Control
{
    public enum Status { Hidden, Connecting, Reconnecting, Failed }

    /// <summary>Raised when the user presses the Retry button while in <see cref="Status.Failed"/>.</summary>
    public event System.Action? RetryRequested;

    /// <summary>
    /// Each cycle step advances one message; with three messages the text repeats every 6 s.
    /// </summary>
    private const double MessageCycleSeconds = 2.0;
    private const double FadeSeconds = 0.25;
    /// <summary>
    /// Measured from the first show only; state swaps while visible do not restart this clock.
    /// </summary>
    private const long MinDisplayMs = 1200;
    private const double IconPulseSeconds = 0.6;

    private static readonly string[] CyclingMessages =
    {
        "بررسی اتصال شبکه...",
        "برقراری ارتباط...",
        "لطفاً شکیبا باشید...",
    };

    private PanelContainer _card = null!;
    private TextureRect _wifiIcon = null!;
    private Label _titleLabel = null!;
    private Label _messageLabel = null!;
    private Button _retryButton = null!;

    /// <summary>
    /// Hidden means "not logically shown"; the node can still be visible while a fade-out runs.
    /// </summary>
    private Status _current = Status.Hidden;
    private double _cycleTimer;
    private int _cycleIndex;
    private long _shownAtMs;
    private bool _hidePending;

    private Tween? _fadeTween;
    private Tween? _iconPulseTween;

    public override void _Ready()
    {
        _card = GetNode<PanelContainer>("%CardPanel");
        _wifiIcon = GetNode<TextureRect>("%WifiIcon");
        _titleLabel = GetNode<Label>("%TitleLabel");
        _messageLabel = GetNode<Label>("%MessageLabel");
        _retryButton = GetNode<Button>("%RetryButton");

        _card.AddThemeStyleboxOverride("panel", BuildCardStyle());
        _retryButton.Pressed += () => RetryRequested?.Invoke();

        // Starts fully transparent so the first FadeIn ramps alpha from 0 instead of flashing at
        // full opacity.
        Modulate = new Color(Modulate, 0f);
        Hide();
    }

    /// <summary>Tick the cycling-message timer. Only the Connecting/Reconnecting states cycle.</summary>
    public override void _Process(double delta)
    {
        // Failed and Hidden leave the message text untouched, so an explicit failure reason is
        // never overwritten.
        if (_current != Status.Connecting && _current != Status.Reconnecting) return;
        _cycleTimer += delta;
        if (_cycleTimer >= MessageCycleSeconds)
        {
            // Reset to zero rather than subtracting the interval, so a long frame delays the next
            // swap instead of causing a quick double swap.
            _cycleTimer = 0;
            // Wraps around: index 2 -> 0 with three messages.
            _cycleIndex = (_cycleIndex + 1) % CyclingMessages.Length;
            _messageLabel.Text = CyclingMessages[_cycleIndex];
        }
    }

    public void ShowConnecting() => EnterState(Status.Connecting, "در حال اتصال به سرور", cycling: true, showRetry: false);

    public void ShowReconnecting() =>
        EnterState(Status.Reconnecting, "ارتباط با سرور قطع است.", cycling: true, showRetry: false);

    public void ShowFailed(string? reason = null)
    {
        // Null or empty reasons both fall back to the generic check-your-connection text.
        var explicitMsg = string.IsNullOrEmpty(reason) ? "لطفاً اتصال خود را بررسی کنید." : reason;
        EnterState(Status.Failed, "ارتباط با سرور قطع است.", cycling: false, showRetry: true,
            explicitMessage: explicitMsg);
    }

    /// <summary>
    /// Hide the popup. If it has been displayed for less than <see cref="MinDisplayMs"/>, defer the
    /// hide until that minimum has elapsed. Repeated calls while a defer is pending are coalesced.
    /// </summary>
    public void HidePopup()
    {
        // Calling this when already hidden is a no-op and does not start a deferred hide.
        if (_current == Status.Hidden) return;
        // Example: shown at tick 5000, called at 5400 gives 400 ms elapsed, so the hide is
        // deferred by 800 ms.
        var elapsed = Time.GetTicksMsec() - (ulong)_shownAtMs;
        if (elapsed < MinDisplayMs)
        {
            // Coalesces repeated calls so only one timer is outstanding per deferral.
            if (_hidePending) return;
            _hidePending = true;
            var deferMs = MinDisplayMs - (long)elapsed;
            GetTree().CreateTimer(deferMs / 1000.0).Timeout += () =>
            {
                // EnterState clears _hidePending, so showing any state before the timer fires
                // cancels the deferred hide.
                if (_hidePending) PerformHide();
            };
            return;
        }
        PerformHide();
    }

    /// <summary>
    /// Whether the retry button is currently actionable. Lets callers check state without
    /// reaching into the node tree.
    /// </summary>
    public bool CanRetry => _current == Status.Failed && !_hidePending;

    /// <summary>Disable the retry button while a retry is in flight to suppress double-tap.</summary>
    public void SetRetryEnabled(bool enabled)
    {
        if (_retryButton != null) _retryButton.Disabled = !enabled;
    }

    // ── State management ───────────────────────────────────────────────

    private void EnterState(Status next, string title, bool cycling, bool showRetry, string? explicitMessage = null)
    {
        // Only the transition from Hidden counts as a first show; it alone stamps _shownAtMs and
        // fades in.
        var firstShow = _current == Status.Hidden;
        // A new state cancels any pending deferred hide.
        _hidePending = false;
        _current = next;

        _titleLabel.Text = title;
        if (cycling)
        {
            // Cycling restarts at the first message on every cycling state entry, including
            // Connecting -> Reconnecting.
            _cycleIndex = 0;
            _cycleTimer = 0;
            _messageLabel.Text = CyclingMessages[0];
        }
        else
        {
            _messageLabel.Text = explicitMessage ?? "";
        }

        _retryButton.Visible = showRetry;
        // Re-enables retry on every state entry, undoing SetRetryEnabled(false) from an earlier
        // attempt.
        _retryButton.Disabled = false;

        if (firstShow)
        {
            _shownAtMs = (long)Time.GetTicksMsec();
            // Restores full icon alpha in case a previous pulse was killed partway through a fade.
            _wifiIcon.Modulate = new Color(_wifiIcon.Modulate, 1.0f);
            FadeIn();
        }

        // Runs on every entry, so Failed stops the pulse and the cycling states start it.
        UpdateIconPulse();
    }

    private void PerformHide()
    {
        _hidePending = false;
        // Guards against the deferred timer firing after another path already hid the popup.
        if (_current == Status.Hidden) return;
        _current = Status.Hidden;
        StopIconPulse();
        FadeOut();
    }

    private void FadeIn()
    {
        // Killing the running fade stops a pending fade-out callback from calling Hide after this
        // Show.
        _fadeTween?.Kill();
        Show();
        Modulate = new Color(Modulate, 0f);
        _fadeTween = CreateTween();
        _fadeTween.TweenProperty(this, "modulate:a", 1.0, FadeSeconds);
    }

    private void FadeOut()
    {
        _fadeTween?.Kill();
        _fadeTween = CreateTween();
        _fadeTween.TweenProperty(this, "modulate:a", 0.0, FadeSeconds);
        // Hide runs only when the fade completes; a FadeIn that kills this tween keeps the node
        // shown.
        _fadeTween.TweenCallback(Callable.From(Hide));
    }

    private void UpdateIconPulse()
    {
        var pulsing = _current == Status.Connecting || _current == Status.Reconnecting;
        if (pulsing) StartIconPulse(); else StopIconPulse();
    }

    private void StartIconPulse()
    {
        // Reconnecting after Connecting keeps the running loop instead of restarting it with a
        // visible jump.
        if (_iconPulseTween != null && _iconPulseTween.IsValid() && _iconPulseTween.IsRunning()) return;
        _iconPulseTween?.Kill();
        // SetLoops with no argument repeats forever; one cycle is 0.6 s down to 0.65 alpha and 0.6
        // s back up.
        _iconPulseTween = CreateTween().SetLoops();
        _iconPulseTween.TweenProperty(_wifiIcon, "modulate:a", 0.65, IconPulseSeconds)
                       .SetTrans(Tween.TransitionType.Sine);
        _iconPulseTween.TweenProperty(_wifiIcon, "modulate:a", 1.0, IconPulseSeconds)
                       .SetTrans(Tween.TransitionType.Sine);
    }

    private void StopIconPulse()
    {
        // Setting null after Kill makes the next StartIconPulse build a fresh tween.
        _iconPulseTween?.Kill();
        _iconPulseTween = null;
        _wifiIcon.Modulate = new Color(_wifiIcon.Modulate, 1.0f);
    }

    private static StyleBoxFlat BuildCardStyle()
    {
        var box = new StyleBoxFlat
        {
            BgColor = new Color("1b2543"),
            BorderColor = new Color("e03e4e"),
            BorderWidthLeft = 2,
            BorderWidthTop = 2,
            BorderWidthRight = 2,
            BorderWidthBottom = 2,
            CornerRadiusTopLeft = 28,
            CornerRadiusTopRight = 28,
            CornerRadiusBottomLeft = 28,
            CornerRadiusBottomRight = 28,
            ShadowColor = new Color(0, 0, 0, 0.55f),
            ShadowSize = 12,
            ShadowOffset = new Vector2(0, 8),
        };
        box.ContentMarginLeft = 40;
        box.ContentMarginRight = 40;
        box.ContentMarginTop = 32;
        box.ContentMarginBottom = 40;
        return box;
    }
}
