using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Calbemex;
using Godot;
using PlayFab.StandIn;
using SilverArc.Messages;
using SilverArc.Unity.Shared;
using Xunit;

namespace Calbemex.Tests;

/// <summary>Matchmaking, the waiting room, a Backgammon match to its result, the result panel and restore,
/// each from the login screen against the game-server stand-in with a bot in the other seat.</summary>
public class MatchJobTests : HostTest
{
    const string Selector = "res://scenes/game_selector/game_selector.tscn", WaitingRoom = "res://scenes/waiting_room/waiting_room.tscn", Ludo = "res://scenes/game/ludo/ludo_match.tscn",
        Backgammon = "res://scenes/game/backgammon/backgammon_match.tscn";

    [Fact]
    public void Matchmaking_IsCancelledFromTheSelectorAndFromHome_AndEachGameFindsAMatch()
    {
        Boot();
        LoginAsGuest();
        Host.Click("StartGameButton");
        WaitForScene(Selector);
        // The cards' keys come from the scene and are empty here; the Ludo card gets the key the selector's toasts name.
        Host.Find<GameCardController>("LudoCard")!.GameKey = "Ludo";
        Host.Click("LudoCard/PlayButton");
        WaitUntil(() => Game.Matchmaking.IsMatchmaking, what: "the search");
        Assert.True(Toasted("شروع جستجوی حریف برای منچ"));
        Host.Click("BackButton");
        WaitForScene(Home);
        Assert.False(Game.Matchmaking.IsMatchmaking);
        Assert.False(Host.Find<Button>("CancelGameButton")!.Visible);

        // A search running while home is shown swaps the start button for cancel.
        Search("Backgammon");
        Assert.True(Host.Find<Button>("CancelGameButton")!.Visible);
        Assert.False(Host.Find<Button>("StartGameButton")!.Visible);
        Host.Click("CancelGameButton");
        WaitForToast("جستجوی حریف لغو شد");
        Assert.True(Host.Find<Button>("StartGameButton")!.Visible);

        // Each game's queue (the search runs from MatchmakingService, as the cards would) matches, and the lobby it opens
        // starts that game on the server.
        var started = new List<string>();
        Game.Lobby.GameSessionStarted += m => started.Add(m.GameType);
        foreach (var (key, type) in new[] { ("Backgammon", "Backgammon"), ("Ludo", "Ludo"), ("SnakeLadder", "SnakesAndLadders") })
        {
            Search(key);
            WaitUntil(() => Game.Lobby.IsInLobby && Game.Lobby.CurrentGameType == key, what: key + " lobby");
            Assert.True(Toasted("حریف پیدا شد!"));
            Assert.False(Game.Matchmaking.IsMatchmaking);
            Game.Lobby.ForceStartGame();
            WaitUntil(() => started.LastOrDefault() == type, what: type + " session start");
        }
    }

    [Fact]
    public void WaitingRoom_ReadyCountsDownIntoTheMatch()
    {
        Boot();
        LoginAsGuest();
        Host.Click("StartGameButton");
        WaitForScene(Selector);
        Host.Find<GameCardController>("LudoCard")!.GameKey = "Ludo"; // the scene's key, as above
        Host.Click("LudoCard/PlayButton");
        WaitForScene(WaitingRoom);
        Assert.Equal("منچ", Text("InfoLabel"));
        WaitUntil(() => Text("StatusLabel") == "منتظر ورود حریف…", what: "the lobby");
        Assert.Equal(Game.MyDisplayName, Text("SelfCard/NameLabel"));
        Assert.False(Host.Find<Button>("ReadyButton")!.Disabled);

        Host.Click("ReadyButton");
        WaitUntil(() => Text("StatusLabel")!.StartsWith("همه آماده‌اند"), what: "the countdown");
        Assert.Equal("آماده", Text("SelfCard/ReadyBadgeLabel"));
        Assert.Equal("لغو آمادگی", Text("ReadyButton"));
        Assert.True(Host.Find<Button>("ReadyButton")!.Disabled);
        WaitForScene(Ludo);
    }

    [Fact]
    public void Backgammon_IsPlayedToItsResult()
    {
        Boot();
        LoginAsGuest();
        OpenBackgammonMatch();
        string me = Game.MyTitlePlayerId;
        Assert.StartsWith("ربات", Text("LeftPanel/NameLabel"));
        Assert.Equal(me, Game.Match.Current!.Player1.PlayerId); // White, moving 0 -> 23 and bearing off to tray 30
        var engine = new BackgammonGameEngine();
        int noMoveTurns = 0, reentries = 0, bearOffs = 0;
        bool undone = false, toasted = false;
        // Two seats: a turn handed to the bot with dice left over was mine.
        Game.Backgammon.TurnChanged += m => { if (m.CurrentTurn != me && m.UnusedDice?.Length > 0) noMoveTurns++; };
        BackgammonStateData? acted = null;
        string turnStart = "";
        var clock = Stopwatch.StartNew();
        while (Text("WinLoss/Title") == "")
        {
            Assert.True(clock.Elapsed < TimeSpan.FromMinutes(5), "the game did not end");
            Host.Wait(0.05);
            toasted |= Toasted("حرکتی با تاس");
            var s = Game.Match.Current;
            if (s == null || s == acted || s.BoardState.CurrentTurn != me) continue;
            var board = s.BoardState;
            if (board.Dice.Length == 0)
            {
                Assert.True(Host.Find<Button>("RollButton")!.Visible);
                acted = s;
                Host.Click("RollButton");
                continue;
            }
            var moves = engine.GetAvailableMoves(s);
            if (moves.Length == 0) continue; // the server passes the turn
            acted = s;
            if (board.CurrentTurnMoves.Length == 0) turnStart = Counts(board);
            Assert.True(Host.Find<Control>("DiceSlots")!.Visible);
            Assert.Equal(board.CurrentTurnMoves.Length > 0, Host.Find<Button>("UndoButton")!.Visible);
            if (!undone && board.CurrentTurnMoves.Length == 1)
            {
                // Undo takes the turn's move back: the checker returns and its die can be played again.
                Host.Click("UndoButton");
                WaitUntil(() => Game.Match.Current!.BoardState.CurrentTurnMoves.Length == 0, what: "the undo");
                undone = true;
                var back = Game.Match.Current!.BoardState;
                Assert.Equal(turnStart, Counts(back));
                Assert.Equal(board.Dice.Length + 1, back.Dice.Length);
                continue;
            }
            var move = moves.FirstOrDefault(m => m.MoveType == MoveType.BearOff) ?? moves[0];
            if (board.Player1State.PiecesOnBar > 0)
            {
                // From the bar only the entry points light up, and a click on one enters.
                Assert.Equal(moves.Select(m => m.ToPosition).ToHashSet(), Lit());
                Assert.Equal(MoveType.BarReentry, move.MoveType);
                reentries++;
            }
            else
            {
                Assert.Equal(moves.Select(m => m.FromPosition).ToHashSet(), Lit());
                ClickPoint(move.FromPosition);
                Assert.Equal(moves.Where(m => m.FromPosition == move.FromPosition).Select(m => m.ToPosition).Append(move.FromPosition).ToHashSet(), Lit());
                if (move.MoveType == MoveType.BearOff) bearOffs++;
            }
            ClickPoint(move.ToPosition); // a bear-off is a click on the tray (30)
        }

        var end = Game.Match.Current!.BoardState;
        bool won = end.Player1State.PiecesOffBoard == 15;
        Assert.Equal(won ? "شما برنده شدید..!" : "شما بازنده شدید..!", Text("WinLoss/Title"));
        Assert.Equal(won ? "شما برنده شدید!" : "شما باختید!", Text("WinLoss/Subtitle"));
        Assert.True(undone);
        Assert.Equal(end.Player1State.PiecesOffBoard, bearOffs);
        Assert.True(noMoveTurns == 0 || toasted, "no 'no move' toast");
    }

    [Fact]
    public void ResultPanel_ShowsRewardsAndLeagueChange_ThenContinueGoesHome()
    {
        Boot();
        var name = Unique("res");
        // Silver's lowest step: a loss (-15 cups) drops to Bronze.
        Backend.Instance.UpdateStatistics(Register(name), new Dictionary<string, int> { [StatisticNames.Cups(GameIds.Backgammon)] = 300 });
        LogIn(name);
        OpenBackgammonMatch();

        Host.Click("ButtonMenu");
        Host.Click("ResignBtn");
        WaitUntil(() => Text("WinLoss/Title") != "", what: "the result");
        Assert.Equal("شما بازنده شدید..!", Text("WinLoss/Title"));
        Assert.Equal("شما تسلیم شدید", Text("WinLoss/Subtitle"));
        Assert.Equal("10", Text("XpValue"));
        Assert.Equal("0", Text("CoinValue"));
        Assert.Equal("-15", Text("CupValue"));
        Assert.Equal("285", Text("CupTotal"));
        Assert.True(Host.Find<Label>("LeagueChangeLabel")!.Visible);
        Assert.Equal("Silver-Low → Bronze-High", Text("LeagueChangeLabel"));
        Assert.Equal(285, Backend.Instance.GetStatistics(Game.MyTitlePlayerId)[StatisticNames.Cups(GameIds.Backgammon)]);

        Host.Click("ContinueBtn");
        WaitForScene(Home);
        Assert.Null(Game.Match.Current);
        Assert.False(Game.Backgammon.IsInGame);
        WaitUntil(() => Text("CupsValue") == "285", what: "home's cups");
    }

    [Fact]
    public void Restore_ResumeReturnsToTheGameAndGiveUpResigns()
    {
        Boot();
        LoginAsGuest();
        OpenBackgammonMatch();
        Host.Click("RollButton");
        WaitUntil(() => Game.Match.Current!.BoardState.Dice.Length > 0, what: "the dice");
        var dice = Game.Match.Current!.BoardState.Dice;
        var counts = Counts(Game.Match.Current.BoardState);
        string me = Game.MyTitlePlayerId;

        Restart(); // the client stops mid-game and starts again; the server keeps the game
        WaitForScene(Home);
        WaitUntil(() => Host.Find<Button>("ResumeButton") != null, what: "the restore dialog");
        Assert.StartsWith("بازی تخته نرد شما با ربات", Text("RestoreGameDialogController/MessageLabel"));
        Host.Click("ResumeButton");
        WaitForScene(Backgammon);
        WaitUntil(() => Game.Match.Current?.BoardState.CurrentTurn == me, what: "the restored state");
        Assert.Equal(dice, Game.Match.Current!.BoardState.Dice);
        Assert.Equal(counts, Counts(Game.Match.Current.BoardState));
        Assert.True(Host.Find<Control>("DiceSlots")!.Visible);
        Assert.NotEmpty(Lit());

        Restart();
        WaitUntil(() => Host.Find<Button>("ResignButton") != null, what: "the restore dialog");
        Host.Click("ResignButton");
        WaitForToast("از بازی انصراف دادید");
        Assert.Null(Host.Find<Button>("ResignButton"));
        Assert.Equal(Home, Host.Tree.CurrentScene!.SceneFilePath);
        WaitUntil(() => Backend.Instance.GetStatistics(me).GetValueOrDefault(StatisticNames.GamesLost(GameIds.Backgammon)) == 1,
            what: "the recorded loss");
    }

    // ---- helpers ----

    /// <summary>Starts a search in the game's queue, as a game card would.</summary>
    void Search(string key)
    {
        var start = Game.Matchmaking.StartMatchmakingAsync(key, null);
        WaitUntil(() => start.IsCompleted, what: "the ticket");
        Assert.True(start.Result);
    }

    /// <summary>A Backgammon search, the waiting room (as the selector opens it once the search is on), the host's
    /// start, then the match on the local player's first turn.</summary>
    void OpenBackgammonMatch()
    {
        Search("Backgammon");
        Host.Tree.ChangeSceneToFile(WaitingRoom);
        WaitUntil(() => Host.Find<Button>("StartButton")?.Visible == true && !Host.Find<Button>("StartButton")!.Disabled, what: "the lobby");
        Host.Click("StartButton");
        WaitForScene(Backgammon);
        WaitUntil(() => Host.Find<Button>("RollButton")?.Visible == true, what: "the first turn");
    }

    IEnumerable<BackgammonColumn> Columns() => Below(Host.Tree.CurrentScene!).OfType<BackgammonColumn>().Where(c => c.PointIndex >= 0);

    /// <summary>The points (and trays) whose column is highlighted.</summary>
    HashSet<int> Lit() => Columns().Where(c => Below(c).OfType<ColorRect>().First(r => r.Name == "Background").Color.A > 0)
        .Select(c => c.PointIndex).ToHashSet();

    void ClickPoint(int point)
    {
        var column = Columns().Single(c => c.PointIndex == point);
        column.PushGuiInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true });
        column.PushGuiInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false });
        Host.Wait(0.05);
    }

    static string Counts(BackgammonBoardState b) =>
        string.Join(",", b.Board.Select(p => $"{p.count}{p.color}")) + $"|{b.Player1State.PiecesOnBar},{b.Player2State.PiecesOnBar}";
}
