/*
 * Draws decorative chrome around a square board inside a Control: four coloured bridge strips from
 * the side player-panel columns to the board edges, and a translucent rounded outline around the
 * board. The board square is the largest square that fits inside fixed margins, centred in the
 * leftover space. Callers choose the highlighted colour with SetActiveColorIndex and may bind a
 * seat manager that maps seats to colours; without one, seats 0 to 3 use colours 0 to 3. While an
 * active index is set, _Process advances a pulse phase and redraws every frame so the matching
 * bridge fades in and out.
 */
using Godot;
namespace Calbemex
{
    public partial class SnlBoardChrome : Control
    {
        private const float PanelInsetLeft = 28f;
        private const float PanelWidth = 200f;
        private const float PanelTopRowY = 281f;
        private const float PanelBottomRowDy = 281f;
        private const float GameMarginLeft = 256f;
        private const float GameMarginTop = 20f;
        private const float BridgeThickness = 6f;
        private const float FrameThickness = 3f;
        private const float FrameCorner = 12f;
        private const float DimAlpha = 0.28f;

        /// <summary>
        /// A value of -1 means no colour is active: _Process then stops redrawing and no bridge
        /// pulses.
        /// </summary>
        private int _activeIndex = -1;

        private float _pulsePhase;
        private SnlSeatManager _seats;

        public override void _Ready()
        {
            // Ignore lets clicks pass through this overlay to the controls underneath.
            MouseFilter = MouseFilterEnum.Ignore;
            // All geometry is derived from Size inside _Draw, so a resize must trigger a redraw.
            Resized += QueueRedraw;
        }

        public override void _Process(double delta)
        {
            if (_activeIndex < 0) return;
            // At 3.2 radians per second, one full sine cycle takes about 1.96 seconds.
            _pulsePhase += (float)delta * 3.2f;
            QueueRedraw();
        }

        public void SetActiveColorIndex(int colorIndex)
        {
            // Repeating the current index returns early, so the pulse does not restart from phase
            // zero. Passing -1 stops the animation.
            if (_activeIndex == colorIndex) return;
            _activeIndex = colorIndex;
            _pulsePhase = 0f;
            QueueRedraw();
        }

        public void BindSeatManager(SnlSeatManager seats)
        {
            _seats = seats;
            QueueRedraw();
        }

        public override void _Draw()
        {
            Vector2 size = Size;
            if (size.X < 10f || size.Y < 10f) return;

            // Example: for a 1280x720 control, boardColW is 768 and boardColH is 680. That gives
            // boardSide 680, boardLeft 256 + 44 = 300, boardRight 980 and boardTop 20.
            float boardColW = size.X - (GameMarginLeft * 2f);
            float boardColH = size.Y - (GameMarginTop * 2f);
            float boardSide = Mathf.Min(boardColW, boardColH);
            float boardLeft = GameMarginLeft + ((boardColW - boardSide) * 0.5f);
            float boardRight = boardLeft + boardSide;
            float boardTop = GameMarginTop + ((boardColH - boardSide) * 0.5f);

            // Column x-spans match player panels; top/bottom rows match vertical control zones.
            float colLeftX  = PanelInsetLeft + PanelWidth;
            // With width 1280 this gives 1052, so the right bridges span from 980 to 1052, which
            // is 72 px.
            float colRightX = size.X - PanelInsetLeft - PanelWidth;
            float topRowY   = PanelTopRowY;
            // With height 720 the bottom row sits at 439, and the top row stays fixed at 281
            // regardless of height.
            float botRowY   = size.Y - PanelBottomRowDy;

            // Seat order is 0 bottom-left, 1 top-left, 2 top-right, 3 bottom-right. When no seat
            // manager is bound, each seat falls back to the colour with its own number.
            int seatBL = _seats?.ColorAtSeat(0) ?? 0;
            int seatTL = _seats?.ColorAtSeat(1) ?? 1;
            int seatTR = _seats?.ColorAtSeat(2) ?? 2;
            int seatBR = _seats?.ColorAtSeat(3) ?? 3;

            // Each strip is centred on its row's y with BridgeThickness height. If the board edge
            // reaches past the panel column, the width is zero or negative and DrawBridge skips
            // the strip.
            DrawBridge(seatBL, new Rect2(colLeftX, botRowY - BridgeThickness * 0.5f, boardLeft - colLeftX, BridgeThickness));
            DrawBridge(seatTL, new Rect2(colLeftX, topRowY - BridgeThickness * 0.5f, boardLeft - colLeftX, BridgeThickness));
            DrawBridge(seatTR, new Rect2(boardRight, topRowY - BridgeThickness * 0.5f, colRightX - boardRight, BridgeThickness));
            DrawBridge(seatBR, new Rect2(boardRight, botRowY - BridgeThickness * 0.5f, colRightX - boardRight, BridgeThickness));

            Rect2 boardFrame = new Rect2(boardLeft, boardTop, boardSide, boardSide);
            Color frameColor = new Color(1f, 1f, 1f, 0.35f);
            DrawRoundedRectOutline(boardFrame, FrameCorner, FrameThickness, frameColor);
        }

        private void DrawBridge(int colorIndex, Rect2 rect)
        {
            // A negative colour index draws no bridge for that seat.
            if (colorIndex < 0) return;
            if (rect.Size.X <= 0 || rect.Size.Y <= 0) return;

            Color fill;
            if (colorIndex == _activeIndex)
            {
                // t swings between 0 and 1. The fill keeps the panel colour's RGB and moves its
                // alpha between 0.55 and the panel colour's own alpha.
                float t = 0.5f + 0.5f * Mathf.Sin(_pulsePhase);
                Color bright = PlayerPanelColors.For(colorIndex);
                Color dim = new Color(bright.R, bright.G, bright.B, 0.55f);
                fill = dim.Lerp(bright, t);
            }
            else
            {
                Color bright = PlayerPanelColors.For(colorIndex);
                // Inactive bridges keep their hue but are drawn at alpha 0.28.
                fill = new Color(bright.R, bright.G, bright.B, DimAlpha);
            }
            DrawRect(rect, fill, filled: true);
        }

        private void DrawRoundedRectOutline(Rect2 rect, float corner, float thickness, Color color)
        {
            float x = rect.Position.X;
            float y = rect.Position.Y;
            float x2 = x + rect.Size.X;
            float y2 = y + rect.Size.Y;

            // Each straight edge is shortened by the corner radius at both ends, which leaves room
            // for the arcs drawn below.
            DrawLine(new Vector2(x + corner, y), new Vector2(x2 - corner, y), color, thickness, true);
            DrawLine(new Vector2(x + corner, y2), new Vector2(x2 - corner, y2), color, thickness, true);
            DrawLine(new Vector2(x, y + corner), new Vector2(x, y2 - corner), color, thickness, true);
            DrawLine(new Vector2(x2, y + corner), new Vector2(x2, y2 - corner), color, thickness, true);

            // Angles follow Godot's y-down screen space, so π to 1.5π sweeps the top-left corner.
            // Each arc uses 10 points.
            DrawArc(new Vector2(x + corner, y + corner), corner, Mathf.Pi, Mathf.Pi * 1.5f, 10, color, thickness, true);
            DrawArc(new Vector2(x2 - corner, y + corner), corner, Mathf.Pi * 1.5f, Mathf.Pi * 2f, 10, color, thickness, true);
            DrawArc(new Vector2(x + corner, y2 - corner), corner, Mathf.Pi * 0.5f, Mathf.Pi, 10, color, thickness, true);
            DrawArc(new Vector2(x2 - corner, y2 - corner), corner, 0, Mathf.Pi * 0.5f, 10, color, thickness, true);
        }
    }
}
