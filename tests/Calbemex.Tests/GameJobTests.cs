using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Calbemex;
using Godot;
using PlayFab.StandIn;
using SilverArc;
using SilverArc.Messages;
using SilverArc.Messages.Ludo;
using SilverArc.Unity.Shared;
using Xunit;

namespace Calbemex.Tests;

/// <summary>
/// In-match jobs: the dev quick start, Ludo and Snakes and Ladders to their results with their powers,
/// chat, the match menu, power help and the dice theme, each from the program's start in a debug build.
/// </summary>
public class GameJobTests : HostTest
{
    const string BackgammonMatch = "res://scenes/game/backgammon/backgammon_match.tscn", LudoMatch = "res://scenes/game/ludo/ludo_match.tscn",
        SnlMatch = "res://scenes/game/snakes_and_ladders/snl_match.tscn";
    // ---- dev quick start ----

    [Theory]
    [InlineData("Backgammon", BackgammonMatch)]
    [InlineData("Ludo", LudoMatch)]
    [InlineData("SnakesAndLadders", SnlMatch)]
    public void DevQuickStart_OpensTheMatchAgainstABot(string game, string scene)
    {
        Boot("--debug", "--phase=2", "--game=" + game);
        Host.Click("GuestButton");
        WaitForScene(scene, 15);
        WaitUntil(() => Shows("ربات 1"), what: "the bot in the other seat");
        Assert.Contains(Game.MyDisplayName, Host.Screen());
    }

    // ---- Ludo ----

    [Fact]
    public void Ludo_TheDebugAutopilotPlaysOnToTheResult()
    {
        QuickStart("Ludo", "endgame", LudoMatch);
        AddLudoBoard();
        var end = Concluded(Game.Ludo);
        WaitUntil(() => Host.Find<Button>("ButtonThrowDice")!.Visible, what: "the dice on the player's turn");
        Host.Click("ButtonThrowDice");
        Host.Click("AutoPilotToggle");
        WaitUntil(() => end.Count > 0, 120, "the end of the match");
        ShowsTheResult(end[0], GameIds.Ludo);
    }

    [Fact]
    public void Ludo_RollMoveAndPowersOnTheirTargets()
    {
        QuickStart("Ludo", "powers:Swap,Freeze,Thief", LudoMatch);
        AddLudoBoard();
        LudoStateData? state = null;
        Game.Ludo.StateUpdated += m => state = m.GameState;
        WaitUntil(() => TrackOf("YellowToken0") == 5 && TrackOf("BlueToken0") == 18, what: "the tokens on the ring");

        // Thief on the opponent's only item: its shield stops the attack and is spent with the thief.
        Host.Click("PanelBottomLeft/LocalPowerDock/Slot2");
        Host.Click("PanelTopLeft/PowerInventory/Slot0");
        WaitUntil(() => Shows("سپر حریف حمله را خنثی کرد"));
        Assert.Empty(state!.BoardState.BluePlayer.PowerInventory);

        // Swap: an own token on the ring, then the opponent's.
        Host.Click("PanelBottomLeft/LocalPowerDock/Slot0");
        Host.Click("YellowToken0");
        Host.Click("BlueToken0");
        WaitUntil(() => Shows("جای توکن‌ها عوض شد"));
        WaitUntil(() => TrackOf("YellowToken0") == 18 && TrackOf("BlueToken0") == 5, what: "the swapped tokens");

        // Freeze: the opponent's panel.
        Host.Click("PanelBottomLeft/LocalPowerDock/Slot0");
        Host.Click("PanelTopLeft/TargetOverlay");
        WaitUntil(() => Shows("حریف یخ زد!"));
        Assert.Empty(state.BoardState.YellowPlayer.PowerInventory);

        // Roll, pick the token, then its destination; the frozen opponent loses its turn, so the dice come back.
        Host.Click("ButtonThrowDice");
        WaitUntil(() => state.BoardState is { NeedsRoll: false, CurrentDiceValue: > 0 }, what: "the roll");
        int to = 10 + state.BoardState.CurrentDiceValue;
        Host.Click("YellowToken1");
        Host.Click("Cell" + to);
        WaitUntil(() => TrackOf("YellowToken1") == to, what: "the moved token");
        WaitUntil(() => state.BoardState is { CurrentTurnColor: PlayerColor.Yellow, NeedsRoll: true } && Host.Find<Button>("ButtonThrowDice")!.Visible,
            what: "the player's turn again");
        Assert.Equal(5, TrackOf("BlueToken0"));
        Assert.Equal(to != 16, !state.BoardState.BluePlayer.IsFrozen); // a six rolls again, before the frozen turn
    }

    [Fact]
    public void LudoPowers_TheClientKeepsWhatItCannotUse()
    {
        QuickStart("Ludo", "powers:DoubleDice,Tornado", LudoMatch);
        AddLudoBoard();
        var updates = 0;
        Game.Ludo.StateUpdated += _ => updates++;
        WaitUntil(() => Host.Find<Button>("ButtonThrowDice")!.Visible, what: "the player's turn");
        var hint = Host.Find<LudoPowerHintBar>("PowerHintBar")!;

        // Tornado takes a token on the ring: one in the base is no target, and the same slot again puts the power away.
        Host.Click("PanelBottomLeft/LocalPowerDock/Slot1");
        Assert.True(hint.Visible);
        Host.Click("YellowToken2");
        Assert.True(hint.Visible);
        Host.Click("PanelBottomLeft/LocalPowerDock/Slot1");
        Assert.False(hint.Visible);

        // Double dice only before the roll.
        Host.Click("ButtonThrowDice");
        WaitUntil(() => updates == 1, what: "the roll");
        Host.Click("PanelBottomLeft/LocalPowerDock/Slot0");
        Assert.True(Shows("این پاور فقط پیش از تاس انداختن قابل استفاده است"));
        Host.Wait(0.3);
        Assert.Equal(1, updates); // nothing went to the server
    }

    [Fact]
    public void Ludo_PowerHelpOpensOnePopupPerPress()
    {
        QuickStart("Ludo", "", LudoMatch);
        AddLudoBoard();
        Host.Click("ButtonPowerHelp");
        Assert.Equal(1, Popups());
        Assert.True(Shows("گردباد"));
        Host.Click("Backdrop");
        Assert.Equal(0, Popups());
    }

    // ---- Snakes and Ladders ----

    [Fact]
    public void Snl_RollsThenTheDebugAutopilotPlaysOnToTheResult()
    {
        QuickStart("SnakesAndLadders", "endgame", SnlMatch);
        var end = Concluded(Game.Snl);
        var moves = new List<SnlMoveResult>();
        Game.Snl.StateUpdated += m => { if (m.State.BoardState.LastMove is { } move) moves.Add(move); };
        SizeSnlBoard();
        WaitUntil(() => Host.Find<SnlToken>("SnlToken")?.Visible == true, what: "the board and its tokens");
        Host.Click("DiceVisual");
        WaitUntil(() => moves.Any(m => m.PlayerId == Game.MyTitlePlayerId), what: "the player's roll");
        Host.Click("AutoPilotToggle");
        WaitUntil(() => end.Count > 0, 120, "the end of the match");
        ShowsTheResult(end[0], GameIds.SnakeLadder);
    }

    [Fact]
    public void Snl_PowersOnTheirTargets()
    {
        QuickStart("SnakesAndLadders", "powers:Freeze,Reverse,SpeedBoost", SnlMatch);
        SnlStateData? state = null;
        Game.Snl.StateUpdated += m => state = m.State;
        SizeSnlBoard();
        WaitUntil(() => Host.Find<LocalPowerDock>("PanelBottomLeft/LocalPowerDock")!.IsActive, what: "the player's powers");

        // Freeze on the opponent's panel: its shield resists and is spent.
        Host.Click("PanelBottomLeft/LocalPowerDock/Slot0");
        Host.Click("PanelTopLeft/TargetOverlay");
        WaitUntil(() => Shows("سپر حریف حمله را خنثی کرد!"));
        Assert.False(state!.BoardState.Players[1].HasShield);

        // Reverse: the opponent goes six cells back.
        Host.Click("PanelBottomLeft/LocalPowerDock/Slot0");
        Host.Click("PanelTopLeft/TargetOverlay");
        WaitUntil(() => Shows("بازگشت اعمال شد."));
        Assert.Equal(34, state.BoardState.Players[1].Position);

        // Speed boost: the own token six cells on, along any snake or ladder there.
        Host.Click("PanelBottomLeft/LocalPowerDock/Slot0");
        WaitUntil(() => Shows("سرعت اعمال شد."));
        var boost = state.BoardState.LastMove!;
        Assert.Equal((30, 36), (boost.FromPosition, boost.LandedPosition));
        Assert.Equal(boost.FinalPosition, state.BoardState.Players[0].Position);
        Assert.Empty(state.BoardState.Players[0].PowerInventory);
    }

    [Fact]
    public void DiceTheme_F2CyclesTheThemeAndTheDieRedraws()
    {
        QuickStart("SnakesAndLadders", "", SnlMatch);
        var before = DiceThemeSettings.Current;
        Host.Key("F2");
        var after = DiceThemeSettings.Current;
        Assert.Equal(((int)before + 1) % Enum.GetValues<DiceTheme>().Length, (int)after);
        Assert.Contains($"/{after}/", Host.Find<TextureRect>("DiceVisual/Sprite")!.Texture!.ResourcePath);
    }

    // ---- in every match: chat and the menu ----

    [Fact]
    public void Chat_BothWaysWithTheOtherPlayer()
    {
        Boot("--debug", "--phase=2", "--game=Ludo");
        var peer = Peer(Account("chat"));
        Host.Click("GuestButton");
        WaitUntil(() => Game.DevHarness.LastStatus == "waiting", what: "the quick start waiting for a partner");
        peer.Send(MessageType.DevQuickStart, new DevQuickStartMessage { GameType = "Ludo", PlayerId = peer.Id, OpponentId = "*" });
        WaitForScene(LudoMatch);
        AsTheSceneHolds();
        WaitUntil(() => Shows(peer.Name), what: "the other player's seat");

        var sent = new List<ChatMessageData>();
        Game.Chat.MessageSent += sent.Add;
        Host.Click("ButtonChat");
        Host.Type("Input", "سلام، بازی خوبی باشد");
        Host.Click("Send");
        Assert.Equal("سلام، بازی خوبی باشد", Text("PanelBottomLeft/ChatLabel"));
        Assert.Equal(Game.MyTitlePlayerId, sent.Single().SenderId);
        Assert.True(SpinWait.SpinUntil(() => peer.Received<ChatMessageData>(MessageType.ChatMessage).Count > 0, 5000));
        var got = peer.Received<ChatMessageData>(MessageType.ChatMessage).Single();
        Assert.Equal(("سلام، بازی خوبی باشد", Game.MyTitlePlayerId, Game.MyDisplayName), (got.Message, got.SenderId, got.SenderName));

        peer.Send(MessageType.ChatMessage, new ChatMessageData { Message = "ممنون، همچنین", SenderName = peer.Name });
        WaitUntil(() => Text("PanelTopLeft/ChatLabel") == "ممنون، همچنین", what: "the reply on the other player's seat");
    }

    [Fact]
    public void MatchMenu_AudioSettingsAreSavedAndResignEndsTheMatch()
    {
        QuickStart("Ludo", "", LudoMatch);
        var end = Concluded(Game.Ludo);
        Host.Click("ButtonMenu");
        Host.Click("SettingsBtn");
        Assert.True(Host.Find<InGameAudioPanel>("AudioPanel")!.Visible);
        Assert.False(Host.Find<Control>("Scrim")!.Visible);
        // The host has no drag: a slider's new value is where the drag ends.
        Host.Find<StyledSlider>("SfxSlider")!.Value = 0.4f;
        Host.Find<StyledSlider>("MusicSlider")!.Value = 0.3f;
        Assert.Equal(Mathf.LinearToDb(0.3f), AudioServer.GetBusVolumeDb(AudioServer.GetBusIndex("Music")), 2);
        Host.Click("AudioPanel/CloseButton");
        Assert.False(Host.Find<InGameAudioPanel>("AudioPanel")!.Visible);
        WaitUntil(() => StoredSettings() is { } s && s.Contains("\"MusicVolume\":0.3"), what: "the saved volumes");

        Host.Click("ButtonMenu");
        Host.Click("ResignBtn");
        WaitUntil(() => end.Count > 0, what: "the end of the match");
        Assert.Equal(("Resignation", false), (end[0].Reason, end[0].WinnerId == Game.MyTitlePlayerId));
        WaitUntil(() => Host.Find<WinLossPanel>("WinLoss")!.Visible && Shows("شما تسلیم شدید"), what: "the result");
    }

    [Fact]
    public void MatchMenu_LeaveGoesHomeAndDropsTheGame()
    {
        QuickStart("SnakesAndLadders", "", SnlMatch);
        Assert.True(Game.Snl.IsInGame);
        Host.Click("ButtonMenu");
        Host.Click("LeaveBtn");
        WaitForScene(Home);
        Assert.False(Game.Snl.IsInGame);
    }

    [Fact]
    public void DevQuickStart_ASecondGameAfterTheFirstEndsOpensToo()
    {
        QuickStart("SnakesAndLadders", "", SnlMatch);
        Host.Click("ButtonMenu");
        Host.Click("ResignBtn");
        WaitUntil(() => Host.Find<WinLossPanel>("WinLoss")!.Visible, what: "the result");
        Host.Click("WinLoss/ContinueBtn");
        WaitForScene(Home);
        Game.DevHarness.RequestQuickStart("Ludo", "*", "");
        WaitForScene(LudoMatch, 15);
    }

    [Fact]
    public void Snl_TheBoardIsBuiltWhenLayoutSizesItAfterTheFirstState()
    {
        QuickStart("SnakesAndLadders", "", SnlMatch);
        var states = 0;
        Game.Snl.StateRestored += _ => states++;
        Game.Snl.RequestGameState();
        WaitUntil(() => states > 0, what: "a state before the layout");
        Assert.Null(Host.Find<SnlBoardRenderer>("SnlBoardRenderer"));
        Host.Find<SnlGameController>("Game")!.Size = new Vector2(800, 800);
        Host.Find<Control>("Board")!.Size = new Vector2(800, 800);
        Assert.NotNull(Host.Find<SnlBoardRenderer>("SnlBoardRenderer"));
    }

    // ---- helpers ----

    /// <summary>
    /// A debug build in the dev quick-start phase, signed in as a guest, asks the game-server stand-in for a quick
    /// start of the game against a bot (a preset names the starting position: DevQuickStart.TestStateName).
    /// </summary>
    void QuickStart(string gameType, string preset, string scene)
    {
        Boot("--debug", "--phase=2");
        Host.Click("GuestButton");
        WaitUntil(() => Game.Network.IsAuthenticated, what: "game-server authentication");
        Game.DevHarness.RequestQuickStart(gameType, "*", preset);
        WaitForScene(scene, 15);
        AsTheSceneHolds();
    }

    /// <summary>
    /// Values the match scenes hold that no code sets (the host has no scene files): the overlays start hidden, the
    /// autopilot timer is one-shot, the opponents' power inventories are shown.
    /// </summary>
    void AsTheSceneHolds()
    {
        foreach (var name in new[] { "WinLoss", "Reward", "Chat", "Scrim", "AudioPanel" })
            Host.Find<CanvasItem>(name)!.Visible = false;
        Host.Find<Godot.Timer>("AutoPilotTimer")!.OneShot = true;
        foreach (var panel in new[] { "PanelTopLeft", "PanelTopRight", "PanelBottomRight" })
            if (Host.Find<PowerInventory>(panel + "/PowerInventory") is { } inventory) inventory.Visible = true;
    }

    /// <summary>
    /// ludo_match.tscn holds the Ludo game controller and its board, whose cells and tokens carry exported indices; the
    /// test adds them as the scene would: a cell per track index the shared engine uses (ring 0-51, home columns 52-71,
    /// the centre), four start slots and four tokens per colour. Cells sit apart so a token's place tells its cell.
    /// The state is asked for again, as the match does on load, for the controller that was not there then.
    /// </summary>
    void AddLudoBoard()
    {
        var board = new LudoBoard { Name = "Board" };
        for (int i = 0; i < 72; i++)
            board.AddChild(new LudoCell { Name = $"Cell{i}", Type = i < 52 ? LudoCellType.Track : LudoCellType.HomePath, TrackIndex = i, Position = new Vector2(10 * i, 0) });
        board.AddChild(new LudoCell { Name = "Center", Type = LudoCellType.Center, Position = new Vector2(720, 0) });
        var tokens = new Control { Name = "TokenContainer" };
        foreach (var color in new[] { PlayerColor.Yellow, PlayerColor.Blue, PlayerColor.Red, PlayerColor.Green })
            for (int i = 0; i < 4; i++)
            {
                board.AddChild(new LudoCell { Name = $"{color}Start{i}", Type = LudoCellType.StartPosition, CellOwner = color, CellIndex = i, Position = new Vector2(0, 100) });
                tokens.AddChild(new LudoToken { Name = $"{color}Token{i}", TokenColor = color, TokenIndex = i });
            }
        board.AddChild(tokens);
        var game = new LudoGameController { Name = "Game" };
        game.AddChild(board);
        Host.Tree.CurrentScene!.AddChild(game);
        Game.Ludo.RequestGameState();
        WaitUntil(() => TrackOf("YellowToken0") != int.MinValue, what: "the board's first state");
    }

    /// <summary>The token's cell from where the board placed it (-1 in the base, 72 in the centre).</summary>
    int TrackOf(string token)
    {
        var board = Host.Find<LudoBoard>("Board")!;
        var at = Host.Find<LudoToken>(token)!.Position + new Vector2(32, 32);
        return board.AllCells().FirstOrDefault(c => board.GetCellCenterLocal(c) == at) switch
        {
            null => int.MinValue,
            { Type: LudoCellType.Center } => 72,
            { Type: LudoCellType.StartPosition } => -1,
            var cell => cell.TrackIndex,
        };
    }

    int Popups() => Below(Host.Tree.CurrentScene!).Count(n => n.Name == "PowerHelpPopupLayer");

    /// <summary>The Snakes and Ladders board takes its size from the scene's layout; the state is asked for again.</summary>
    void SizeSnlBoard()
    {
        Host.Find<SnlGameController>("Game")!.Size = new Vector2(800, 800);
        Game.Snl.RequestGameState();
    }

    static List<GameConclusionMessage> Concluded<T>(GameServiceBase<T> service) where T : class
    {
        var end = new List<GameConclusionMessage>();
        service.GameConcluded += end.Add;
        return end;
    }

    /// <summary>The result popup for the player's side, and the match in the player's statistics.</summary>
    void ShowsTheResult(GameConclusionMessage end, string gameKey)
    {
        bool won = end.WinnerId == Game.MyTitlePlayerId;
        Assert.Equal("NaturalWin", end.Reason);
        WaitUntil(() => Host.Find<WinLossPanel>("WinLoss")!.Visible && Shows(won ? "شما برنده شدید!" : "شما باختید!"), what: "the result");
        var stats = Backend.Instance.GetStatistics(Game.MyTitlePlayerId);
        Assert.Equal((1, won ? 1 : 0), (stats[StatisticNames.GamesPlayed(gameKey)], stats[StatisticNames.GamesWon(gameKey)]));
    }

    static string? StoredSettings() =>
        Stored(Game.MyMasterPlayerId).GetProperty("Data").TryGetProperty("UserSettings", out var s) ? s.GetString() : null;
}
