using Godot;
using SilverArc.SnakesAndLadders;

namespace Calbemex;

/// <summary>
/// Drives SnlTestWorld with mode-controlled scenes for visual QA.
/// Change Mode to switch between test layouts without touching any other scene.
/// </summary>
public partial class SnlTestController : Node2D
{
    private const string SnakeDebugScenePath  =
        "res://scenes/game/snakes_and_ladders/debug/snake_debug.tscn";
    private const string LadderDebugScenePath =
        "res://scenes/game/snakes_and_ladders/debug/ladder_debug.tscn";
    private const string CellDebugScenePath   =
        "res://scenes/game/snakes_and_ladders/debug/cell_debug.tscn";

    // Loaded once — packed scenes hold no per-instance state.
    private static readonly PackedScene SnakeDebugScene  = GD.Load<PackedScene>(SnakeDebugScenePath);
    private static readonly PackedScene LadderDebugScene = GD.Load<PackedScene>(LadderDebugScenePath);
    private static readonly PackedScene CellDebugScene   = GD.Load<PackedScene>(CellDebugScenePath);

    public enum TestMode { SingleCell, FullBoard, LadderDebug, SnakeDebug, CellDebug }

    [Export] public TestMode Mode { get; set; } = TestMode.FullBoard;

    private Node2D         _cells;
    private Node2D         _pieces;
    private SnlDebugPanel  _debugPanel;

    public override void _Ready()
    {
        _cells  = GetNode<Node2D>("%Cells");
        _pieces = GetNode<Node2D>("%Pieces");

        switch (Mode)
        {
            case TestMode.SingleCell:  ShowSingleCell();  break;
            case TestMode.FullBoard:   ShowFullBoard();   break;
            case TestMode.LadderDebug: ShowLadderDebug(); break;
            case TestMode.SnakeDebug:  ShowSnakeDebug();  break;
            case TestMode.CellDebug:   ShowCellDebug();   break;
        }
    }

    /// <summary>Press Space to regenerate the board (FullBoard mode only).</summary>
    public override void _Input(InputEvent e)
    {
        // Only a key press counts, not its release. Space is ignored in every mode except
        // FullBoard.
        if (e is InputEventKey key && key.Pressed && key.Keycode == Key.Space
            && Mode == TestMode.FullBoard)
            ShowFullBoard();
    }

    private void ShowSingleCell()
    {
        var vp = GetViewport().GetVisibleRect().Size;
        var cell = new SnlCell { CellNumber = 1, CellColor = SnlBoardColors.Yellow,
                                  NumberCorner = SnlCell.Corner.BottomRight,
                                  Size = new Vector2(200, 200) };
        AddChild(cell);
        cell.Position = vp * 0.5f - new Vector2(200, 200) * 0.5f;
        GD.Print("[SnlTest] SingleCell — 200×200 at screen centre");
    }

    private void ShowFullBoard()
    {
        // QueueFree defers removal, so the old children are still listed until the frame ends. The
        // new pieces are added alongside them for that frame.
        foreach (var child in _cells.GetChildren())  child.QueueFree();
        foreach (var child in _pieces.GetChildren()) child.QueueFree();

        var vp = GetViewport().GetVisibleRect().Size;

        // A 20px margin sits above and below the board. The board is square and sized to the
        // viewport height, so a viewport narrower than it is tall would push it off the sides.
        float boardSide = vp.Y - 40f;
        var boardSize = new Vector2(boardSide, boardSide);
        // The board is a 10×10 grid, so a 665px board gives 66.5px cells.
        float cellSize = boardSide / SnlBoardLayout.Cols;

        // Shift Board node so the board is centred horizontally on screen.
        float boardX = (vp.X - boardSide) * 0.5f;
        // Y matches the 20px top margin above.
        GetNode<Node2D>("Board").Position = new Vector2(boardX, 20f);

        var boardRenderer = new SnlBoardRenderer { BoardSize = boardSize };
        _cells.AddChild(boardRenderer);

        var layout = SnlBoardLayout.GenerateRandom(snakeCount: 8, ladderCount: 8);
        var colorScheme = SnakeRenderer.Colors.All;
        int colorIdx = 0;

        // Ladders are added first so they sit underneath the snakes.
        foreach (var ladder in layout.Ladders)
        {
            var from = SnlBoardLayout.CellAttachPoint(ladder.From, ladder.To, boardSize);
            var to   = SnlBoardLayout.CellAttachPoint(ladder.To,   ladder.From, boardSize);
            var lr = new LadderRenderer();
            ScaleLadder(lr, cellSize);
            _pieces.AddChild(lr);            // z=0, before snakes → snakes draw over ladders
            lr.Refresh(from, to);
        }

        foreach (var snake in layout.Snakes)
        {
            var from = SnlBoardLayout.CellAttachPoint(snake.From, snake.To, boardSize);
            var to   = SnlBoardLayout.CellAttachPoint(snake.To,   snake.From, boardSize);
            // The modulo cycles the colour scheme when there are more snakes than colours.
            var sr = new SnakeRenderer { BodyColor = colorScheme[colorIdx++ % colorScheme.Length] };
            ScaleSnakeByDistance(sr, from.DistanceTo(to), cellSize);
            _pieces.AddChild(sr);
            // A higher ZIndex keeps snakes above every ladder, whatever their order among the
            // children.
            sr.ZIndex = 1;              // always on top of ALL ladders
            sr.Refresh(from, to);
        }

        // Staggered sweeping-reveal: each piece draws in with a small delay.
        float delay = 0f;
        // Children are walked in add order, so all ladders reveal before any snake. Each piece
        // starts 0.06s after the last, so 16 pieces finish about 0.9 + 0.45 s in.
        foreach (var child in _pieces.GetChildren())
        {
            // Progress is zeroed before the tween starts, so a piece does not flash fully drawn
            // during its delay.
            if (child is SnakeRenderer snRend)  snRend.DrawProgress = 0f;
            else if (child is LadderRenderer ldRend) ldRend.DrawProgress = 0f;

            var tween = GetTree().CreateTween();
            tween.TweenInterval(delay);
            // The property is tweened by name, so renaming DrawProgress on either renderer
            // silently breaks the reveal.
            tween.TweenProperty(child, "DrawProgress", 1.0, 0.45)
                 .SetEase(Tween.EaseType.Out)
                 .SetTrans(Tween.TransitionType.Quad);
            delay += 0.06f;
        }

        // Debug panel (lazily attached once).
        if (_debugPanel == null)
        {
            _debugPanel = new SnlDebugPanel();
            AddChild(_debugPanel);
        }
        // Rebinding on every regenerate points the panel at the new renderer. The old one is being
        // freed.
        _debugPanel.Bind(boardRenderer);

        GD.Print($"[SnlTest] FullBoard — board {boardSide}px, cell {cellSize}px, " +
                 $"{layout.Snakes.Count} snakes, {layout.Ladders.Count} ladders");
    }

    // Recompute snake shape params that scale with cell size or snake length.
    // Short snakes get a compact head; the head radius is clamped to a range based on cell size.
    private static void ScaleSnakeByDistance(SnakeRenderer r, float dist, float cellSize)
    {
        float maxHead = cellSize * 0.38f;
        float minHead = cellSize * 0.15f;
        // The head scales with length, at 5.5% of the snake's span, and is kept within 15–38% of a
        // cell. At 62.5px cells, a 400px snake gets 22px, within the 9.4–23.75 range.
        r.HeadRadius     = Mathf.Clamp(dist * 0.055f, minHead, maxHead);
        // The shoulder follows the clamped head, so it stays proportional.
        r.ShoulderHalf   = r.HeadRadius * 0.68f;
        r.TailHalf       = 1.5f;
        r.CurveFactor    = 0.5f;
        r.Segments       = 64;
        r.ScaleCount     = 4;
    }

    // Recompute ladder shape params that scale with cell size.
    private static void ScaleLadder(LadderRenderer r, float cellSize)
    {
        r.RailSpacing  = cellSize * 0.42f;   // ~26px at 62.5px cells
        r.RailWidth    = cellSize * 0.20f;   // ~12.5px
        r.RungWidth    = cellSize * 0.15f;   // ~9px
        r.RungOverhang = cellSize * 0.12f;   // ~7.5px
        r.RungSpacing  = cellSize * 0.42f;
        r.StrokeWidth  = cellSize * 0.03f;
        r.MinRungs     = 4;
        r.RungAngleDeg = 15f;
    }

    private void ShowLadderDebug()
    {
        var ctrl = LadderDebugScene.Instantiate<Control>();
        AddChild(ctrl);
        GD.Print("[SnlTest] LadderDebug — component scene");
    }

    private void ShowSnakeDebug()
    {
        var ctrl = SnakeDebugScene.Instantiate<Control>();
        AddChild(ctrl);
        GD.Print("[SnlTest] SnakeDebug — component scene");
    }

    private void ShowCellDebug()
    {
        var ctrl = CellDebugScene.Instantiate<Control>();
        AddChild(ctrl);
        GD.Print("[SnlTest] CellDebug — component scene");
    }
}
