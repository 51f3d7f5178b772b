using System;
using SilverArc.Messages;

namespace Calbemex
{
	/// <summary>
	/// POCO match object. Owns ONE BackgammonGameService binding for the whole
	/// match; the scene hosts (legacy BackgammonBoard today) attach at most one
	/// view at a time and never touch the service or network.
	/// </summary>
	public sealed class MatchSession : IDisposable
	{
		private readonly BackgammonGameService _service;
		private readonly Func<string> _getLocalPlayerId;
		private readonly NetworkClient _network;

		private IGameView _view;
		private BackgammonStateData _current;
		private bool _disposed;

		public event Action<BackgammonStateData> StateChanged;
		public event Action<GameSessionStartMessage> SessionStarted;
		public event Action MatchEnded;

		public BackgammonStateData Current => _current;
		public GameSessionStartMessage? LastSessionStart { get; private set; }
		public bool IsActive => _current != null
			&& !string.IsNullOrEmpty(_current.Game?.GameId);
		public string LocalPlayerId => _getLocalPlayerId();

		public MatchSession(BackgammonGameService service,
							Func<string> getLocalPlayerId,
							NetworkClient network)
		{
			_service = service;
			_getLocalPlayerId = getLocalPlayerId;
			_network = network;

			_service.SessionStarted += OnSessionStarted;
			_service.StateUpdated += OnStateUpdated;
			_service.TurnChanged += OnTurnChanged;
			_service.StateRestored += OnStateRestored;
			_network.StateChanged += OnNetworkStateChanged;
		}

		/// <summary>Attach a view and present current state immediately.</summary>
		public void Attach(IGameView view)
		{
			if (_disposed) return;
			// Detaching first unhooks the previous view, so it stops sending intents and stops
			// receiving Present calls.
			Detach();
			_view = view;
			_view.IntentSubmitted += OnIntent;
			Republish();
		}

		/// <summary>Detach the current view. The match keeps running.</summary>
		public void Detach()
		{
			if (_view == null) return;
			_view.IntentSubmitted -= OnIntent;
			_view = null;
		}

		/// <summary>Force an authoritative state sync (Resign/Abandon path).</summary>
		public void RequestSync() => _service.RequestGameState();

		/// <summary>End the match: clear state, notify listeners.</summary>
		public void Reset()
		{
			// Views are left attached but get no further Present calls until a new state arrives.
			_current = null;
			MatchEnded?.Invoke();
		}

		private void ApplyState(BackgammonStateData state)
		{
			_current = state;
			StateChanged?.Invoke(state);
			Republish();
		}

		private void OnSessionStarted(GameSessionStartMessage msg)
		{
			// BackgammonGameService is a single app-wide instance whose events
			// don't carry the match's game type, so a server push for a
			// different game (e.g. Tavla) must not replace this match's table.
			if (msg.GameType != "Backgammon") return;
			LastSessionStart = msg;
			SessionStarted?.Invoke(msg);
			if (msg.InitialGameState != null)
				ApplyState(msg.InitialGameState);
		}

		private void OnStateUpdated(GameStateUpdateMessage msg)
		{
			if (msg.GameState != null)
				ApplyState(msg.GameState);
		}

		private void OnTurnChanged(TurnChangeMessage msg)
		{
			if (_current == null) return;

			// Capture control over the still-current snapshot BEFORE it flips,
			// so we can detect our own turn ending while we hold unusedDice.
			// The local view decides whose turn it was.
			string previousTurn = _current.BoardState?.CurrentTurn ?? _current.Game?.CurrentTurn;
			// Read once so the test below compares the previous turn and the new turn against the
			// same id.
			string localId = LocalPlayerId;

			// The turn message only patches the held snapshot in place, so a view sees the new
			// turn without waiting for a full state push.
			if (_current.BoardState != null)
				_current.BoardState.CurrentTurn = msg.CurrentTurn ?? "";
			if (_current.Game != null)
				_current.Game.CurrentTurn = msg.CurrentTurn ?? "";
			if (_current.Timing != null)
				_current.Timing.TurnStartTime = msg.TurnTimestamp;

			// Our turn just ended and these dice were never spent.
			if (msg.UnusedDice != null && msg.UnusedDice.Length > 0
				&& !string.IsNullOrEmpty(localId)
				&& previousTurn == localId && msg.CurrentTurn != localId
				&& DialogManager.Instance != null)
			{
				// Several unused dice are listed in one notice, joined with the Arabic comma so
				// the list reads naturally inside the right-to-left text.
				string dice = string.Join("، ", msg.UnusedDice);
				DialogManager.Instance.Toast(
					$"حرکتی با تاس {dice} ممکن نیست", ToastType.Info);
			}

			Republish();
		}

		private void OnStateRestored(BackgammonStateData state) => ApplyState(state);

		private void OnNetworkStateChanged(ConnectionState oldState, ConnectionState newState)
		{
			// A fresh state is requested only when the connection comes back from a lost state,
			// and only if a match is running, because turn pushes sent while disconnected are
			// never replayed.
			if ((oldState == ConnectionState.Reconnecting
				 || oldState == ConnectionState.Disconnected
				 || oldState == ConnectionState.Failed)
				&& newState == ConnectionState.Authenticated
				&& IsActive)
			{
				RequestSync();
			}
		}

		private void OnIntent(IGameIntent intent)
		{
			if (!IsActive) return;
			// Moves go out only while a match with a game id is held; intents of any other kind
			// are dropped without a reply.
			if (!(intent is BackgammonIntent b)) return;
			var m = b.Move;
			_service.SendMove(m.MoveType, m.FromPosition, m.ToPosition, m.DiceValue);
		}

		private void Republish()
		{
			// Without a view or a state there is nothing to present, so this is a no-op; Attach
			// presents again later.
			if (_view == null || _current == null) return;
			_view.Present(new BackgammonSnapshot(_current, LocalPlayerId));
		}

		public void Dispose()
		{
			if (_disposed) return;
			// Set before unhooking, so a second Dispose or a later Attach does nothing.
			_disposed = true;
			Detach();
			_service.SessionStarted -= OnSessionStarted;
			_service.StateUpdated -= OnStateUpdated;
			_service.TurnChanged -= OnTurnChanged;
			_service.StateRestored -= OnStateRestored;
			_network.StateChanged -= OnNetworkStateChanged;
			_current = null;
		}
	}
}
