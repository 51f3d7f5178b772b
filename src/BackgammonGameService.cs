/*
 * Relays backgammon session and state messages from the network to game code, and sends the local
 * player's moves. A session start for another game type is ignored. For backgammon, it records the
 * game id, logs who starts and raises SessionStarted. State updates are passed on only while a
 * game is active. State responses that carry a backgammon state with a non-empty game id are
 * handed to RaiseStateRestored.
 */
using SilverArc.Messages;
using Godot;

namespace Calbemex
{
    public class BackgammonGameService : GameServiceBase<BackgammonStateData>
    {
        public event System.Action<GameStateUpdateMessage> StateUpdated;
        public event System.Action<GameSessionStartMessage> SessionStarted;

        public BackgammonGameService(NetworkClient net) : base(net)
        {
            Subscribe<GameSessionStartMessage>(MessageType.GameSessionStart, OnSessionStart);
            Subscribe<GameStateUpdateMessage>(MessageType.GameStateUpdate, OnStateUpdate);
            Subscribe<GameStateResponseMessage>(MessageType.GameStateResponse, OnStateResponse);
        }

        public void SendMove(MoveType moveType, int fromPosition = 0, int toPosition = 0, int diceValue = 0)
        {
            // A move made outside a game is dropped with an error print, and nothing is sent.
            if (!IsInGame)
            {
                GD.PrintErr("BackgammonGameService: no active game");
                return;
            }

            var move = new GameMoveMessage
            {
                MoveType      = moveType,
                FromPosition  = fromPosition,
                ToPosition    = toPosition,
                DiceValue     = diceValue,
                MoveTimestamp = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            };
            Router.Send(MessageType.GameMove, move);
        }

        private void OnSessionStart(GameSessionStartMessage msg)
        {
            // The comparison is exact and case-sensitive, and only a matching session changes
            // CurrentGameId.
            if (msg.GameType != "Backgammon") return;
            // The id is stored before SessionStarted fires, so handlers already see the new game.
            CurrentGameId = msg.GameId;

            bool hasInitialState = msg.InitialGameState is not null;
            // Falls back to an empty string when the session carries no initial state or board, so
            // the log line is still written.
            string currentTurn   = msg.InitialGameState?.BoardState?.CurrentTurn ?? "";
            Log.Info(
                "BackgammonGameService.OnSessionStart gameId={GameId} p1={P1Id} p2={P2Id} hasInitialState={HasInitialState} currentTurn={CurrentTurn}",
                new System.Collections.Generic.Dictionary<string, object>
                {
                    ["GameId"]           = msg.GameId,
                    ["P1Id"]             = msg.Player1Id ?? "",
                    ["P2Id"]             = msg.Player2Id ?? "",
                    ["HasInitialState"]  = hasInitialState,
                    ["CurrentTurn"]      = currentTurn,
                });

            SessionStarted?.Invoke(msg);
        }

        private void OnStateUpdate(GameStateUpdateMessage msg)
        {
            // Updates that arrive while no game is active are ignored without any event.
            if (!IsInGame) return;
            StateUpdated?.Invoke(msg);
        }

        private void OnStateResponse(GameStateResponseMessage msg)
        {
            if (msg.BackgammonState is null) return;
            var gameId = msg.BackgammonState.Game?.GameId;
            if (string.IsNullOrEmpty(gameId)) return;
            // Both checks above mean restoration is raised only with a usable game id.
            RaiseStateRestored(gameId, msg.BackgammonState);
        }
    }
}
