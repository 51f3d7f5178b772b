/*
 * Shows a backgammon position in a Godot control and turns the local player's clicks and dice
 * buttons into move intents for listeners of IntentSubmitted. Present stores the snapshot's player
 * id and state, asks the engine for legal moves, renders the board, and, on the local turn,
 * highlights either bar re-entry points or movable origins. Point clicks follow a two-step
 * selection: the first picks an origin that has legal moves, and the second submits the move to a
 * listed destination. Checkers on the bar skip that selection step. The controller never applies a
 * move itself, so the board keeps showing the old position until the next Present.
 */
using System.Collections.Generic;
using Godot;
using SilverArc.Messages;

namespace Calbemex;

public partial class BackgammonGameController : Control, IGameView
{
	private BackgammonBoard _board = null!;
	private BackgammonDice _dice = null!;
	private Button _menuButton = null!;
	private Button _chatButton = null!;

	private readonly BackgammonGameEngine _engine = new();
	private string _localPlayerId = string.Empty;
	private BackgammonStateData? _state;
	/// <summary>
	/// Legal moves for the last presented state; every highlight and click lookup reads this array,
	/// so each Present recomputes it.
	/// </summary>
	private BackgammonMove[] _available = System.Array.Empty<BackgammonMove>();
	/// <summary>
	/// Origin point chosen by the first click, or -1 when nothing is selected.
	/// </summary>
	private int _selectedFrom = -1;

	[Signal] public delegate void MenuPressedEventHandler();
	[Signal] public delegate void ChatPressedEventHandler();
	public event System.Action<IGameIntent>? IntentSubmitted;

	public override void _Ready()
	{
		_board = GetNode<BackgammonBoard>("%Board");
		_dice = _board.Dice;
		_menuButton = GetNode<Button>("%ButtonGameMenu");
		_chatButton = GetNode<Button>("%ButtonChat");

		_menuButton.Pressed += () => EmitSignal(SignalName.MenuPressed);
		_chatButton.Pressed += () => EmitSignal(SignalName.ChatPressed);
		_dice.RollButton.Pressed += OnThrowDicePressed;
		_dice.UndoButton.Pressed += OnUndoPressed;
		// The dice stay hidden until a presented state makes it the local player's turn.
		_dice.SetHidden();

		_board.PointClicked += OnPointClicked;

		// Standalone scene testing: show a preset.
		if (GetTree().CurrentScene == this && OS.IsDebugBuild())
			Present(new BackgammonSnapshot(MockBackgammonScenes.WhiteBearOff(), "mock-player-1"));
	}

	// F1-F4 cycle through mock states in the standalone scene (debug builds only).
	public override void _UnhandledInput(InputEvent @event)
	{
		if (!OS.IsDebugBuild()) return;
		if (GetTree().CurrentScene != this) return;
		if (@event is not InputEventKey k || !k.Pressed || k.Echo) return;

		var scene = k.Keycode switch
		{
			Key.F1 => MockBackgammonScenes.StartingPosition(),
			Key.F2 => MockBackgammonScenes.WhiteBearOff(),
			Key.F3 => MockBackgammonScenes.DoubledSixes(),
			Key.F4 => MockBackgammonScenes.BarPlusDiceThrow(),
			_ => null
		};
		if (scene is null) return;

		Present(new BackgammonSnapshot(scene, "mock-player-1"));
		GetViewport().SetInputAsHandled();
	}

	public void Present(IGameSnapshot snapshot)
	{
		if (snapshot is not BackgammonSnapshot typed) return;

		_localPlayerId = typed.LocalPlayerId;
		_state = typed.State;
		_available = _engine.GetAvailableMoves(_state);
		// An old selection may not be legal in the new state, so it is dropped.
		_selectedFrom = -1;

		_board.Render(_state, true);

		// Bar checkers must re-enter before any other move, so only re-entry destinations are
		// offered then.
		if (IsMyTurn())
		{
			if (HasLocalPiecesOnBar())
				ShowBarReentryDestinations();
			else
				ShowAvailableOrigins();
		}
		else
		{
			_board.ClearHighlights();
		}

		UpdateDiceMode();
	}

	/// <summary>Your color if you are one of the two players in <see cref="_state"/>.</summary>
	private PieceColor LocalColor()
	{
		if (_state is null) return PieceColor.None;
		// Player1 plays White and Player2 plays Red; an id matching neither gives None, which
		// makes HasLocalPiecesOnBar false.
		if (_state.Player1?.PlayerId == _localPlayerId) return PieceColor.White;
		if (_state.Player2?.PlayerId == _localPlayerId) return PieceColor.Red;
		return PieceColor.None;
	}

	private bool HasLocalPiecesOnBar()
	{
		if (_state?.BoardState is null) return false;
		return LocalColor() switch
		{
			PieceColor.White => _state.BoardState.Player1State.PiecesOnBar > 0,
			PieceColor.Red => _state.BoardState.Player2State.PiecesOnBar > 0,
			_ => false
		};
	}

	/// <summary>When you have checkers on the bar, only bar re-entry destinations are highlighted.</summary>
	private void ShowBarReentryDestinations()
	{
		var targets = new HashSet<int>();
		foreach (var m in _available)
		{
			if (m.MoveType != MoveType.BarReentry) continue;
			// Destinations outside 0..23 are skipped, so only board points get highlighted.
			if (m.ToPosition is >= 0 and < 24)
				targets.Add(m.ToPosition);
		}

		_board.HighlightAvailable(targets);
	}

	private bool IsMyTurn()
		=> _state?.BoardState is not null
			&& !string.IsNullOrEmpty(_localPlayerId)
			&& _state.BoardState.CurrentTurn == _localPlayerId;

	private void UpdateDiceMode()
	{
		if (_state?.BoardState is null || !IsMyTurn())
		{
			_dice.SetHidden();
			return;
		}

		var dice = _state.BoardState.Dice;
		// No dice yet means the player must roll first; once dice exist, undo is offered only if
		// this turn already has moves.
		if (dice == null || dice.Length == 0)
		{
			_dice.ShowRoll();
			return;
		}

		var moves = _state.BoardState.CurrentTurnMoves;
		var undoAvailable = moves != null && moves.Length > 0;
		_dice.ShowDice(dice, undoAvailable);
	}

	private void OnThrowDicePressed()
	{
		var intent = new BackgammonMove
		{
			MoveType = MoveType.RollDice,
			FromPosition = 0,
			ToPosition = 0,
			DiceValue = 0
		};
		GD.Print("Backgammon intent: RollDice");
		IntentSubmitted?.Invoke(new BackgammonIntent(intent));
	}

	private void OnUndoPressed()
	{
		var intent = new BackgammonMove
		{
			MoveType = MoveType.Undo,
			FromPosition = 0,
			ToPosition = 0,
			DiceValue = 0
		};
		GD.Print("Backgammon intent: Undo");
		IntentSubmitted?.Invoke(new BackgammonIntent(intent));
	}

	private void OnPointClicked(int pointIndex)
	{
		if (_state == null) return;
		if (!IsMyTurn())
		{
			_selectedFrom = -1;
			_board.ClearHighlights();
			return;
		}

		// With checkers on the bar, a click only submits a matching re-entry move; any other click
		// is ignored and the selection is left alone.
		if (HasLocalPiecesOnBar())
		{
			foreach (var m in _available)
			{
				if (m.MoveType != MoveType.BarReentry) continue;
				if (m.ToPosition != pointIndex) continue;
				GD.Print($"Backgammon intent: bar -> {pointIndex} (dice {m.DiceValue})");
				IntentSubmitted?.Invoke(new BackgammonIntent(m));
				return;
			}

			return;
		}

		// Clicking the selected origin again deselects it and restores the origin highlights.
		if (_selectedFrom == pointIndex)
		{
			_selectedFrom = -1;
			ShowAvailableOrigins();
			return;
		}

		if (_selectedFrom >= 0)
		{
			// The first move matching the origin and destination is submitted with its die value;
			// a click that matches nothing falls through and is treated as a new origin choice.
			foreach (var m in _available)
			{
				if (m.FromPosition != _selectedFrom || m.ToPosition != pointIndex)
					continue;
				GD.Print($"Backgammon intent: {_selectedFrom} -> {pointIndex} (dice {m.DiceValue})");
				IntentSubmitted?.Invoke(new BackgammonIntent(m));
				_selectedFrom = -1;
				ShowAvailableOrigins();
				return;
			}
		}

		var targets = new List<int>();
		foreach (var m in _available)
		{
			if (m.FromPosition == pointIndex)
				targets.Add(m.ToPosition);
		}

		if (targets.Count == 0)
		{
			// Indexes are printed 1-based, so index 0 is logged as point 1; the earlier selection
			// and highlights stay as they were.
			GD.Print($"No legal moves from point {pointIndex + 1}");
			return;
		}

		_selectedFrom = pointIndex;
		_board.HighlightSelection(pointIndex, targets);
	}

	private void ShowAvailableOrigins()
	{
		var origins = new HashSet<int>();
		foreach (var m in _available)
		{
			// Moves whose origin is outside 0..23 are not shown as selectable origins.
			if (m.FromPosition is >= 0 and < 24)
				origins.Add(m.FromPosition);
		}

		_board.HighlightAvailable(origins);
	}
}
