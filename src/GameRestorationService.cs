using System;
using Godot;
using SilverArc.Messages;

namespace Calbemex;
/// <summary>
/// Handles the server's mid-disconnect restore flow.
///
/// When this player authenticates while still in an active game, the server prompts
/// them with a GameRestorePromptMessage. This service owns that
/// prompt→decision→confirmation loop.
///
/// Flow:
///   GameRestorePromptMessage (0x52) → show a Resume/Give Up prompt.
///   player chooses → JoinExistingGameMessage (0x53)
///   GameRestoreResponseMessage (0x55) → "joined" (open the game via the
///        per-game service's AdoptRestoredGame + a scene change), "resigned" (toast)
///        or a failure message.
/// </summary>
public class GameRestorationService : NetworkService
{
    /// <summary>
    /// Holds the most recent prompt so the later response can find out which game type to open. A
    /// newer prompt overwrites it.
    /// </summary>
    GameRestorePromptMessage? _pendingPrompt;

    public GameRestorationService(NetworkClient net) : base(net)
    {
        Subscribe<GameRestorePromptMessage>(MessageType.GameRestorePrompt, HandlePrompt);
        Subscribe<GameRestoreResponseMessage>(MessageType.GameRestoreResponse, HandleResponse);
    }

    void HandlePrompt(GameRestorePromptMessage msg)
    {
        GD.Print($"GameRestorationService: prompt gameId={msg.GameId} type={msg.GameType} opponent={msg.OpponentName}");
        _pendingPrompt = msg;

        // Captures the id into a local, so each dialog callback sends the id from its own prompt
        // even if _pendingPrompt is replaced first.
        string gameId = msg.GameId;
        DialogManager.Instance.ShowRestoreGame(msg,
            onJoin: () => SendChoice(gameId, joinGame: true),
            onResign: () => SendChoice(gameId, joinGame: false));
    }

    void SendChoice(string gameId, bool joinGame)
    {
        var msg = new JoinExistingGameMessage
        {
            GameId   = gameId,
            JoinGame = joinGame,
        };
        Router.Send(MessageType.JoinExistingGame, msg);
        GD.Print($"GameRestorationService: sent JoinExistingGame gameId={gameId} joinGame={joinGame}");
    }

    void HandleResponse(GameRestoreResponseMessage msg)
    {
        GD.Print($"GameRestorationService: response success={msg.Success} action={msg.Action} gameId={msg.GameId}");

        // On failure the pending prompt is dropped, so a later success response with no new prompt
        // has no game type and falls through to the unsupported toast.
        if (!msg.Success)
        {
            // Server refused to restore (e.g. the game already concluded). Surface it.
            var text = string.IsNullOrEmpty(msg.Message) ? "خطا در پردازش درخواست" : msg.Message;
            DialogManager.Instance.ShowAlert("خطا", text, "باشه", "red");
            _pendingPrompt = null;
            return;
        }

        // Takes the prompt and clears it before branching, so every success path leaves no pending
        // prompt behind.
        var prompt = _pendingPrompt;
        _pendingPrompt = null;

        if (string.Equals(msg.Action, "resigned", StringComparison.OrdinalIgnoreCase))
        {
            DialogManager.Instance.Toast("از بازی انصراف دادید", ToastType.Info);
            return;
        }

        // Actions other than "resigned" and "joined" are ignored without any feedback.
        if (string.Equals(msg.Action, "joined", StringComparison.OrdinalIgnoreCase))
        {
            // Adopt the game into the per-game service, then jump into the match screen.
            EnterMatch(msg.GameId, prompt?.GameType);
            return;
        }
    }

    /// <summary>
    /// gameType may be null when no prompt was kept; string.Equals with null is false, so that case
    /// ends at the toast.
    /// </summary>
    void EnterMatch(string gameId, string? gameType)
    {
        // Adopt the restored game into this client's per-game service and jump to the
        // match scene. Backgammon, Ludo and SnakesAndLadders are implemented; other game
        // types fall back to a toast.
        if (string.Equals(gameType, "Backgammon", StringComparison.OrdinalIgnoreCase))
        {
            // Adopt before the scene change so the IsInGame gate is already open when the match
            // scene's messages arrive.
            GameManager.Instance.Backgammon.AdoptRestoredGame(gameId);
            GameManager.Instance.GetTree().ChangeSceneToFile("res://scenes/game/backgammon/backgammon_match.tscn");
            return;
        }
        if (string.Equals(gameType, "Ludo", StringComparison.OrdinalIgnoreCase))
        {
            GameManager.Instance.Ludo.AdoptRestoredGame(gameId);
            GameManager.Instance.GetTree().ChangeSceneToFile("res://scenes/game/ludo/ludo_match.tscn");
            return;
        }
        if (string.Equals(gameType, "SnakesAndLadders", StringComparison.OrdinalIgnoreCase))
        {
            GameManager.Instance.Snl.AdoptRestoredGame(gameId);
            GameManager.Instance.GetTree().ChangeSceneToFile("res://scenes/game/snakes_and_ladders/snl_match.tscn");
            return;
        }
        DialogManager.Instance.Toast("این بازی هنوز پشتیبانی نمی‌شود", ToastType.Warning);
    }
}
