/*
 * Creates dialogs, input prompts, restore-game prompts, plain toasts and achievement toasts from
 * packed scenes. All of them are children of one canvas layer that `_Ready` creates, so `Instance`
 * and the overlay exist only after `_Ready`. Achievement toasts appear one at a time, guarded by
 * `_achievementToastActive`. `ShowAchievementToast` calls wait in a tuple queue, while the earned
 * and claimed variants wait as closures in `_achievementToastV2Queue`.
 * `OnAchievementToastComplete` serves the tuple queue before the closure queue. Dialogs and plain
 * toasts are not queued and can stack.
 */
using Godot;
using SilverArc.Messages;
using System.Collections.Generic;

namespace Calbemex;

public partial class DialogManager : Node
{
    private static readonly PackedScene DialogScene = GD.Load<PackedScene>("res://scenes/shared/dialog.tscn");
    private static readonly PackedScene InputDialogScene = GD.Load<PackedScene>("res://scenes/shared/input_dialog.tscn");
    private static readonly PackedScene ToastScene = GD.Load<PackedScene>("res://scenes/shared/toast.tscn");
    private static readonly PackedScene AchievementToastScene = GD.Load<PackedScene>("res://scenes/shared/achievement_toast.tscn");
    private static readonly PackedScene RestoreGameDialogScene = GD.Load<PackedScene>("res://scenes/shared/restore_game_dialog.tscn");

    public new static DialogManager Instance { get; private set; } = null;

    /// <summary>
    /// Holds `ShowAchievementToast` calls made while a toast is on screen. It is drained before
    /// `_achievementToastV2Queue`.
    /// </summary>
    private readonly Queue<(AchievementUnlockedMessage msg, string titleFa)> _achievementQueue = new();
    /// <summary>
    /// True from a spawn until the toast controller calls `OnAchievementToastComplete`. All three
    /// achievement toast kinds share this flag, so only one is visible at a time.
    /// </summary>
    private bool _achievementToastActive;

    private CanvasLayer _overlay;

    public override void _Ready()
    {
        Instance = this;
        // Layer 100 draws above `ConnectionStatusManager`'s layer 90.
        _overlay = new CanvasLayer { Name = "Overlay", Layer = 100 };
        AddChild(_overlay);
    }

    // -----------------------------------------------------------------
    // Unified Dialog
    // -----------------------------------------------------------------

    /// <summary>
    /// Show a dialog with title, message, and a list of buttons.
    /// </summary>
    public void ShowDialog(string title, string message, IReadOnlyList<DialogButton> buttons = null,
                           IReadOnlyList<System.Action> callbacks = null)
    {
        var node = DialogScene.Instantiate<Control>();
        // The node is added before it is configured. If the scene root does not implement
        // `IDialog`, it stays in the overlay unconfigured.
        _overlay.AddChild(node);

        if (node is IDialog d)
            d.Configure(title, message, buttons ?? System.Array.Empty<DialogButton>(), callbacks ?? System.Array.Empty<System.Action>());
    }

    // -----------------------------------------------------------------
    // Convenience wrappers
    // -----------------------------------------------------------------

    public void ShowConfirm(string title, string message, string confirmText = "بله", string cancelText = "خیر",
                            System.Action onConfirm = null, string confirmStyle = "blue", string cancelStyle = "gray")
    {
        // Cancel comes first and confirm second. `callbacks` is index-aligned with `buttons`:
        // button 0 (cancel) maps to null and button 1 (confirm) maps to `onConfirm`.
        var buttons = new List<DialogButton>
        {
            new(cancelText,  cancelStyle),
            new(confirmText, confirmStyle),
        };
        var callbacks = new List<System.Action> { null, onConfirm };
        ShowDialog(title, message, buttons, callbacks);
    }

    public void ShowAlert(string title, string message, string buttonText = "باشه", string style = "blue")
    {
        // No callbacks are passed, so `ShowDialog` substitutes an empty callback array for the
        // single button.
        ShowDialog(title, message, new[] { new DialogButton(buttonText, style) });
    }

    public void ShowInput(string title, string message, string placeholder,
                          string initialText = "", string confirmText = "تایید",
                          string confirmStyle = "green", bool secret = false,
                          System.Action<string> onConfirm = null)
    {
        var node = InputDialogScene.Instantiate<Control>();
        _overlay.AddChild(node);

        if (node is IInputDialog input)
            input.Configure(title, message, placeholder, initialText,
                            confirmText, confirmStyle, secret, onConfirm);
    }

    public void ShowRestoreGame(GameRestorePromptMessage prompt,
                                System.Action onJoin,
                                System.Action onResign)
    {
        var node = RestoreGameDialogScene.Instantiate<Control>();
        _overlay.AddChild(node);
        if (node is IRestoreGameDialog info)
            info.Configure(prompt, onJoin, onResign);
    }

    public void Toast(string message, ToastType type = ToastType.Info)
    {
        var node = ToastScene.Instantiate<PanelContainer>();

        // Unlike the dialogs, the toast is configured before it is added to the overlay.
        if (node is IToast toast)
            toast.Configure(message, type);

        _overlay.AddChild(node);
    }

    public void ShowAchievementToast(AchievementUnlockedMessage msg, string titleFa)
    {
        // While a toast is showing, the request is queued with its arguments. Otherwise it spawns
        // at once.
        if (_achievementToastActive)
        {
            _achievementQueue.Enqueue((msg, titleFa));
            return;
        }
        SpawnAchievementToast(msg, titleFa);
    }

    private void SpawnAchievementToast(AchievementUnlockedMessage msg, string titleFa)
    {
        _achievementToastActive = true;
        var node = AchievementToastScene.Instantiate<AchievementToastController>();
        // `OnAchievementToastComplete` is handed to the controller. If the controller never calls
        // it, the flag stays true and every later achievement toast stays queued.
        node.Configure(msg, titleFa, OnAchievementToastComplete);
        _overlay.AddChild(node);
    }

    private void OnAchievementToastComplete()
    {
        _achievementToastActive = false;

        // The tuple queue has priority. For example, with one tuple and one closure waiting, this
        // completion spawns the tuple toast and returns. The closure runs on the next completion.
        if (_achievementQueue.Count > 0)
        {
            var next = _achievementQueue.Dequeue();
            SpawnAchievementToast(next.msg, next.titleFa);
            return;
        }

        if (_achievementToastV2Queue.Count > 0)
        {
            // Invokes the stored spawn closure, which sets `_achievementToastActive` again.
            _achievementToastV2Queue.Dequeue()();
        }
    }

    /// <summary>
    /// Unified toast shown when the player earns a new achievement.
    /// </summary>
    public void ShowAchievementEarnedToast(string titleFa, System.Action onTapped)
    {
        if (_achievementToastActive)
        {
            // The closure captures the arguments, so the call is replayed unchanged when its turn
            // comes.
            _achievementToastV2Queue.Enqueue(() => SpawnAchievementEarnedToast(titleFa, onTapped));
            return;
        }
        SpawnAchievementEarnedToast(titleFa, onTapped);
    }

    /// <summary>
    /// Unified toast shown when the player claims a pending achievement reward.
    /// </summary>
    public void ShowAchievementClaimedToast(string titleFa, int coins, int gems, int xp)
    {
        if (_achievementToastActive)
        {
            // Coins, gems and xp are captured by value in the closure.
            _achievementToastV2Queue.Enqueue(() => SpawnAchievementClaimedToast(titleFa, coins, gems, xp));
            return;
        }
        SpawnAchievementClaimedToast(titleFa, coins, gems, xp);
    }

    private void SpawnAchievementEarnedToast(string titleFa, System.Action onTapped)
    {
        _achievementToastActive = true;
        var node = AchievementToastScene.Instantiate<AchievementToastController>();
        node.ConfigureEarned(titleFa, onTapped, OnAchievementToastComplete);
        _overlay.AddChild(node);
    }

    private void SpawnAchievementClaimedToast(string titleFa, int coins, int gems, int xp)
    {
        _achievementToastActive = true;
        var node = AchievementToastScene.Instantiate<AchievementToastController>();
        node.ConfigureClaimed(titleFa, coins, gems, xp, OnAchievementToastComplete);
        _overlay.AddChild(node);
    }

    /// <summary>
    /// Holds earned and claimed toast spawns waiting behind the active toast. It is read by
    /// `OnAchievementToastComplete` only after the tuple queue is empty.
    /// </summary>
    private readonly Queue<System.Action> _achievementToastV2Queue = new();
}
