using System;
using LiteNetLib;

namespace Calbemex
{
    /// <summary>
    /// Exponential-backoff policy for auto-reconnect. Caps each delay at MaxDelay and
    /// reports no attempts remaining once MaxAttempts are consumed.
    /// </summary>
    public class ReconnectPolicy
    {
        public int MaxAttempts { get; } = 5;
        public TimeSpan MaxDelay { get; } = TimeSpan.FromSeconds(30);
        public int Attempt { get; private set; }

        /// <summary>Reset the counter (call after successful reconnect).</summary>
        public void Reset() => Attempt = 0;

        /// <summary>True while more attempts remain.</summary>
        public bool HasAttemptsRemaining => Attempt < MaxAttempts;

        /// <summary>
        /// Compute the delay for the next attempt and increment the counter.
        /// Call HasAttemptsRemaining first.
        /// </summary>
        public TimeSpan NextDelay()
        {
            // The counter rises before the delay is computed, so the first attempt uses 2^0 = 1s.
            Attempt++;
            // Backoff: 1s, 2s, 4s, 8s, ... capped at MaxDelay.
            double exp = Math.Pow(2, Attempt - 1);
            // With MaxAttempts 5 the delays are 1, 2, 4, 8 and 16s. The 30s cap is reached only
            // from attempt 6 (2^5 = 32 becomes 30) if more attempts are allowed.
            double seconds = Math.Min(exp, MaxDelay.TotalSeconds);
            return TimeSpan.FromSeconds(seconds);
        }

        /// <summary>
        /// Returns true when the disconnect reason should trigger a reconnect
        /// (transient, not an explicit player-initiated disconnect).
        /// </summary>
        public static bool IsTransient(DisconnectReason reason)
        {
            // Only these reasons lead to reconnection. Every other reason makes OnPeerDisconnected
            // settle in Disconnected or Failed.
            switch (reason)
            {
                case DisconnectReason.Timeout:
                case DisconnectReason.RemoteConnectionClose:
                case DisconnectReason.UnknownHost:
                case DisconnectReason.NetworkUnreachable:
                case DisconnectReason.HostUnreachable:
                case DisconnectReason.ConnectionFailed:
                    return true;
                default:
                    // DisconnectPeerCalled and rejections — never auto-reconnect.
                    return false;
            }
        }
    }
}
