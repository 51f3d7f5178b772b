/*
 * Keeps the seat panels' turn highlight and countdowns in step with server state. Each snapshot
 * marks which seated color is active. Timers restart only when the turn color or its server start
 * time changes, so repeated snapshots of the same turn leave the running countdown alone.
 */
using System;
using SilverArc.Messages.Ludo;

namespace Calbemex;

public class LudoTurnTimerBinding
{
    private const float TurnSeconds = 30f;
    private readonly LudoSeatManager _seats;
    private PlayerColor _lastTurnColor;
    private long _lastTurnStartTime;

    public LudoTurnTimerBinding(LudoSeatManager seats) { _seats = seats; }

    /// <summary>
    /// Clearing the color makes the next snapshot restart timers unless its turn color is also None
    /// with the same start time.
    /// </summary>
    public void ResetForNewMatch() => _lastTurnColor = PlayerColor.None;

    public void ApplyFromState(LudoStateData state)
    {
        var currentTurn = state.BoardState.CurrentTurnColor;

        foreach (var (color, panel) in _seats.SeatByColor)
            panel.SetActive(color == currentTurn);

        long turnStart = state?.Timing?.TurnStartTime ?? 0L;
        // The same turn seen again keeps its running countdown.
        if (currentTurn == _lastTurnColor && turnStart == _lastTurnStartTime) return;
        _lastTurnColor = currentTurn;
        _lastTurnStartTime = turnStart;
        var remainingTurn = ComputeRemainingTurnSeconds(state);
        foreach (var (color, panel) in _seats.SeatByColor)
        {
            if (color == currentTurn)
            {
                float reserve = GetReserveSeconds(state, _seats.GetPlayerIdFor(color));
                panel.SetTimeBank(remainingTurn, TurnSeconds);
                panel.StartTurn(remainingTurn, reserve);
            }
            else
            {
                panel.StopTurn();
            }
        }
    }

    /// <summary>
    /// Turns without a start time, or with a start in the future, get the full 30 seconds.
    /// Otherwise the elapsed time is subtracted: a start 12 s ago leaves 18, and 45 s ago leaves 0.
    /// </summary>
    private static float ComputeRemainingTurnSeconds(LudoStateData state)
    {
        long start = state?.Timing?.TurnStartTime ?? 0L;
        if (start <= 0L) return TurnSeconds;
        long elapsedMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - start;
        if (elapsedMs < 0L) return TurnSeconds;
        return Godot.Mathf.Max(0f, TurnSeconds - (float)(elapsedMs / 1000.0));
    }

    /// <summary>
    /// Reserve is stored in milliseconds per player id, so 15000 becomes 15 s. A missing map, id or
    /// entry gives 0.
    /// </summary>
    private static float GetReserveSeconds(LudoStateData state, string playerId)
    {
        var reserves = state?.Timing?.ReserveTimeRemaining;
        if (reserves == null || string.IsNullOrEmpty(playerId)) return 0f;
        return reserves.TryGetValue(playerId, out int ms) ? Godot.Mathf.Max(0f, ms / 1000f) : 0f;
    }
}
