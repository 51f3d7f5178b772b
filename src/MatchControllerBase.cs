using System;
using Godot;
using SilverArc.Messages;
using SilverArc.Unity.Shared;
using SilverArc.Unity.Shared.Configuration;

namespace Calbemex;

/// <summary>
/// Shared scaffolding for every match scene — chat, menu, win/loss popup,
/// and the debug-only Autopilot toggle. Concrete match controllers sit on
/// top of this, override <see cref="SendResign"/> + <see cref="MatchGameType"/>
/// for engine-specific behavior.
/// </summary>
[ScriptPath("res://scripts/match/MatchControllerBase.cs")]
public abstract partial class MatchControllerBase : Control
{
    // ------------------------------------------------------------------
    // Named constants
    // ------------------------------------------------------------------
    protected const float DefaultAutoPilotDelaySec = 1f;

    protected MatchOverlays? Overlays { get; private set; }
    protected ChatService? Chat { get; private set; }
    protected Button? ButtonMenu { get; private set; }
    protected Button? ButtonChat { get; private set; }
    protected Button? ButtonPowerHelp { get; private set; }
    protected CheckBox? AutoPilotToggle { get; private set; }
    protected Godot.Timer? AutoPilotTimer { get; private set; }

    /// <summary>
    /// True while the dev's <see cref="AutoPilotToggle"/> is on. Concrete
    /// controllers consult this in their move-phase guards to decide
    /// whether to react automatically.
    /// </summary>
    protected bool AutoPilotEnabled { get; private set; }

    /// <summary>Lowercase, server-facing game id (e.g. "narde", "checkers").</summary>
    protected abstract string MatchGameType { get; }

    /// <summary>Fire-and-forget resign — the server flow is identical across engines.</summary>
    protected abstract void SendResign();

    /// <summary>Clears this match's game from its own service (the result popups' Continue, the menu's Leave).</summary>
    public abstract void LeaveGame();

    /// <summary>Resolve the local player's panel (for sender-side chat bubbles).</summary>
    protected abstract PlayerPanel? ResolveLocalPanel();

    /// <summary>Find panel matching this player name (for opponent-side bubbles).</summary>
    protected abstract PlayerPanel? ResolvePanelBySenderName(string senderName);

    /// <summary>Hook called after %Overlays/%Chat are resolved, before signals are connected.</summary>
    protected virtual void OnMatchReady() { }

    /// <summary>Hook called from _ExitTree after shared cleanup runs.</summary>
    protected virtual void OnMatchExit() { }

    /// <summary>
    /// Power catalog to drive the in-match ⚡ POWER help popup. Override in
    /// concrete controllers; return null to disable the button entirely.
    /// </summary>
    protected virtual IPowerCatalog? PowerHelpCatalog => null;

    /// <summary>
    /// Called when the dev flips <see cref="AutoPilotToggle"/> on. Concrete
    /// controllers should evaluate the current state immediately so the
    /// player sees immediate feedback (e.g. roll fires within ~delaySec).
    /// </summary>
    protected virtual void OnAutoPilotEnabled() { }

    /// <summary>
    /// Called when the dev flips <see cref="AutoPilotToggle"/> off. Concrete
    /// controllers should clear any pending pick / selection state so a
    /// stale target doesn't survive into when they manually act.
    /// </summary>
    protected virtual void OnAutoPilotDisabled() { }

    /// <summary>
    /// Fires on every <see cref="AutoPilotTimer"/> timeout. Concrete
    /// controllers read their cached state and emit moves.
    /// </summary>
    protected virtual void OnAutoPilotTick() { }

    public override void _Ready()
    {
        // The unique-name lookup is tried first, and the plain child path is the fallback for
        // scenes where Overlays is not marked unique.
        Overlays = GetNodeOrNull<MatchOverlays>("%Overlays")
                 ?? GetNodeOrNull<MatchOverlays>("Overlays");
        ButtonMenu = GetNodeOrNull<Button>("%ButtonMenu");
        ButtonChat = GetNodeOrNull<Button>("%ButtonChat");
        ButtonPowerHelp = GetNodeOrNull<Button>("%ButtonPowerHelp");
        AutoPilotToggle = GetNodeOrNull<CheckBox>("%AutoPilotToggle");
        AutoPilotTimer = GetNodeOrNull<Godot.Timer>("%AutoPilotTimer");
        Chat = GameManager.Instance?.Chat;

        // Runs before any signal is connected, so overrides can set up state that the handlers
        // below depend on.
        OnMatchReady();

        if (ButtonMenu is not null) ButtonMenu.Pressed += OnMenuPressed;
        if (ButtonChat is not null) ButtonChat.Pressed += OnChatPressed;
        if (ButtonPowerHelp is not null) ButtonPowerHelp.Pressed += OnPowerHelpPressed;
        if (Overlays?.Menu is not null)
        {
            Overlays.Menu.ResignRequested += OnResignRequested;
            Overlays.Menu.SettingsRequested += OnSettingsRequested;
            Overlays.Menu.LeaveRequested += OnLeaveRequested;
        }

        if (Chat is not null)
        {
            Chat.MessageSent += OnChatSent;
            Chat.MessageReceived += OnChatReceived;
        }

        // AutoPilot toggle is debug-only — pure dev convenience, hidden in
        // release builds so it can't be triggered on a real device.
        if (AutoPilotToggle is not null)
        {
            if (OS.IsDebugBuild())
            {
                AutoPilotToggle.Visible = true;
                AutoPilotToggle.Toggled += OnAutoPilotToggledInternal;
            }
            else
            {
                AutoPilotToggle.Visible = false;
            }
        }

        if (AutoPilotTimer is not null)
        {
            AutoPilotTimer.Timeout += OnAutoPilotTimerTimeoutInternal;
        }
    }

    public override void _ExitTree()
    {
        // Always stop the background music when leaving a match so it
        // doesn't keep playing after the player returns to the lobby.
        AudioManager.Instance.StopMusic();

        // Every subscription made in _Ready is removed here, so a freed controller is not called
        // by the shared Chat service or the overlay menu.
        if (ButtonMenu is not null) ButtonMenu.Pressed -= OnMenuPressed;
        if (ButtonChat is not null) ButtonChat.Pressed -= OnChatPressed;
        if (ButtonPowerHelp is not null) ButtonPowerHelp.Pressed -= OnPowerHelpPressed;
        if (Overlays?.Menu is not null)
        {
            Overlays.Menu.ResignRequested -= OnResignRequested;
            Overlays.Menu.SettingsRequested -= OnSettingsRequested;
            Overlays.Menu.LeaveRequested -= OnLeaveRequested;
        }
        if (Chat is not null)
        {
            Chat.MessageSent -= OnChatSent;
            Chat.MessageReceived -= OnChatReceived;
        }
        // This mirrors the subscription in _Ready, which only happens in debug builds;
        // OS.IsDebugBuild is fixed for the process, so both checks agree.
        if (AutoPilotToggle is not null && OS.IsDebugBuild())
        {
            AutoPilotToggle.Toggled -= OnAutoPilotToggledInternal;
        }
        if (AutoPilotTimer is not null)
        {
            AutoPilotTimer.Timeout -= OnAutoPilotTimerTimeoutInternal;
        }
        // Runs last, after shared cleanup, so overrides see the base handlers already detached.
        OnMatchExit();
    }

    // ------------------------------------------------------------------
    // Buttons + popup wiring
    // ------------------------------------------------------------------
    private void OnMenuPressed() => Overlays?.Menu.Toggle();
    /// <summary>
    /// Toggle is called on Overlays.Chat without a null check; only Overlays itself is
    /// null-guarded.
    /// </summary>
    private void OnChatPressed() => Overlays?.Chat.Toggle();

    private void OnResignRequested()
    {
        // No local UI changes here; the result popup comes from the later game conclusion.
        SendResign();
        // Server will fire GameConclusion → popup. No optimistic UI surface.
    }

    private void OnSettingsRequested() => Overlays?.ShowAudio();

    /// <summary>
    /// Leaving is local: the server keeps the seat (its clock runs on, and a relaunch offers the restore); this
    /// client drops the game and goes home.
    /// </summary>
    private void OnLeaveRequested()
    {
        LeaveGame();
        GetTree().ChangeSceneToFile("res://scenes/home/home.tscn");
    }

    private void OnPowerHelpPressed()
    {
        var catalog = PowerHelpCatalog;
        // A null catalog leaves the button with no effect.
        if (catalog is not null)
            PowerHelpPopup.Show(this, catalog);
    }

    /// <summary>
    /// The local panel shows the bubble when the message is sent, without waiting for the server to
    /// echo it.
    /// </summary>
    private void OnChatSent(ChatMessageData msg) =>
        ResolveLocalPanel()?.ShowChatBubble(msg.Message, 3f);

    /// <summary>
    /// A null sender name becomes an empty string before lookup; if no panel matches, the bubble is
    /// dropped.
    /// </summary>
    private void OnChatReceived(ChatMessageData msg) =>
        ResolvePanelBySenderName(msg.SenderName ?? "")?.ShowChatBubble(msg.Message, 3f);

    // ------------------------------------------------------------------
    // Endgame
    // ------------------------------------------------------------------
    /// <summary>
    /// Concrete controllers hook this in their GameConclusion subscription
    /// to render the win/loss popup. Localizes the server's CR-gated reason
    /// to a short Persian headline.
    /// </summary>
    protected void HandleGameConcluded(GameConclusionMessage msg)
    {
        // Force-disable autopilot on match end — its local board state is
        // stale and would issue invalid moves against the next ceremony.
        AutoPilotEnabled = false;
        // Stopping the timer keeps a queued tick from reaching OnAutoPilotTick after the match has
        // ended.
        AutoPilotTimer?.Stop();
        // Unchecking the box keeps the UI in step with AutoPilotEnabled. In debug builds, where
        // Toggled is wired, this can also run OnAutoPilotToggledInternal(false) and, through it,
        // OnAutoPilotDisabled.
        if (AutoPilotToggle is not null) AutoPilotToggle.ButtonPressed = false;

        // Match over — kill the background music. Winner/loser sting plays
        // alongside the popup.
        AudioManager.Instance.StopMusic();

        string myId = GameManager.Instance?.MyTitlePlayerId ?? "";
        // An empty or missing WinnerId never counts as a win, even when myId is also empty, so a
        // draw or an unknown local id plays the lose sound.
        bool iWon = !string.IsNullOrEmpty(msg.WinnerId) && msg.WinnerId == myId;
        if (iWon) AudioManager.Instance.PlayCoinShiny();
        else AudioManager.Instance.PlaySfx("res://assets/audio/sfx/match_lose.ogg");

        string headline = LocalizeReason(msg.Reason, iWon);

        // Per-player rewards — surface this player's rewards only.
        int xpGained = 0, coinsGained = 0, gemsGained = 0;
        int cupsChange = 0, newCups = 0;
        bool leveledUp = false;
        int newLevel = 0;
        // Rewards stay at zero when the map is absent, the local id is empty, or the server sent
        // no entry for this player; the popup still shows.
        if (msg.PlayerRewards is not null && !string.IsNullOrEmpty(myId)
            && msg.PlayerRewards.TryGetValue(myId, out var r))
        {
            xpGained = r.XPEarned;
            coinsGained = r.CoinsEarned;
            gemsGained = r.GemsEarned;
            cupsChange = r.CupsChange;
            newCups = r.NewCups;
            leveledUp = r.LeveledUp;
            newLevel = r.NewLevel;
        }

        // Resolve pre/post league tiers locally for the CupsChanged row.
        // Pre-match cups = newCups - cupsChange.
        string game = GameIds.Normalize(MatchGameType);
        // Pre-match cups are rebuilt as newCups minus cupsChange, floored at zero. Example:
        // newCups 95 with cupsChange +20 gives 75 before the match; newCups 10 with cupsChange -30
        // would give -20, which is clamped to 0.
        var preTier = GameManager.Instance?.League?.Resolve(game, Math.Max(0, newCups - cupsChange))
                      ?? LeagueResolver.Resolved.Unranked;
        var postTier = GameManager.Instance?.League?.Resolve(game, Math.Max(0, newCups))
                       ?? LeagueResolver.Resolved.Unranked;
        // A move between sub-levels inside the same tier still counts as a league change, so both
        // Tier and SubLevel are compared.
        bool leagueChanged = preTier.Tier != postTier.Tier || preTier.SubLevel != postTier.SubLevel;

        Overlays?.ShowWinLoss(
            didWin: iWon, subtitle: headline,
            xpEarned: xpGained, coinsEarned: coinsGained, gemsEarned: gemsGained,
            cupsDelta: cupsChange, newCups: newCups,
            leveledUp: leveledUp, newLevel: newLevel,
            tierChanged: leagueChanged,
            prevTierLabel: FormatLeagueLabel(preTier),
            newTierLabel: FormatLeagueLabel(postTier));
        // The result is not awaited; the popup is already on screen and does not depend on the
        // refresh.
        GameManager.Instance?.PlayerState.RefreshAllAsync();
    }

    /// <summary>
    /// Compose a tier label, optionally suffixed by sub-level.
    /// Examples: "eslamshahr-Medium", "Unranked".
    /// </summary>
    private static string FormatLeagueLabel(LeagueResolver.Resolved r)
    {
        // Unranked takes no sub-level suffix.
        if (r.Tier == LeagueResolver.LeagueTier.Unranked) return "Unranked";
        string sub = r.SubLevel switch
        {
            LeagueResolver.SubLevel.Low    => "Low",
            LeagueResolver.SubLevel.Medium => "Medium",
            LeagueResolver.SubLevel.High   => "High",
            _                              => "",
        };
        // An unmapped sub-level gives the bare tier name, e.g. "eslamshahr" instead of
        // "eslamshahr-".
        return string.IsNullOrEmpty(sub) ? r.TierName : $"{r.TierName}-{sub}";
    }

    /// <summary>
    /// Shared server-reason → Persian headline mapping. Per-engine
    /// controllers may call this for fallback localization.
    /// </summary>
    protected static string LocalizeReason(string reason, bool isWinner) => reason switch
    {
        "NaturalWin"             => isWinner ? "شما برنده شدید!"       : "شما باختید!",
        "Resignation"            => isWinner ? "حریف تسلیم شد"         : "شما تسلیم شدید",
        "resignation"            => isWinner ? "حریف تسلیم شد"         : "شما تسلیم شدید",
        "Timeout"                => isWinner ? "زمان حریف تمام شد"     : "زمان شما تمام شد",
        "reserve_timeout"        => isWinner ? "زمان حریف تمام شد"     : "زمان شما تمام شد",
        "all_checkers_borne_off" => isWinner ? "شما برنده شدید!"       : "شما باختید!",
        "Draw"                   => "بازی مساوی شد",
        _                        => isWinner ? "تبریک! شما برنده شدید" : "بازی به پایان رسید",
    };

    // ------------------------------------------------------------------
    // AutoPilot dispatch
    // ------------------------------------------------------------------
    private void OnAutoPilotToggledInternal(bool toggledOn)
    {
        // The flag is set before either hook runs, so the hooks read the new value.
        AutoPilotEnabled = toggledOn;
        if (!toggledOn)
        {
            // Only disabling stops the timer. Enabling does not start it here; concrete
            // controllers decide when the timer runs.
            AutoPilotTimer?.Stop();
            OnAutoPilotDisabled();
            return;
        }
        // Just-enabled: let the concrete controller react to current state
        // immediately.
        OnAutoPilotEnabled();
    }

    private void OnAutoPilotTimerTimeoutInternal()
    {
        // Ticks are forwarded even when AutoPilotEnabled is false, so overrides must check the
        // flag themselves.
        OnAutoPilotTick();
    }
}
