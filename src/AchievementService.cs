/*
 * Tracks the achievement rewards that are still waiting to be claimed, keeps that queue in step
 * with server messages, and sends claim and list requests. An earned message adds an entry, a
 * successful claim response removes one, and a list response replaces the whole queue with the
 * server's copy. RefreshPendingClaimsAsync shares one in-flight request among its callers. Its
 * task is resolved either by the list response through CompleteInflight or by a watchdog timeout
 * that falls back to the cached queue. Events are posted with CallDeferred, so subscribers run on
 * the Godot main thread after the queue has already been updated.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LiteNetLib;
using SilverArc.Messages;
using Godot;

namespace Calbemex
{
    /// <summary>
    /// Owns the pending-claim queue, real-time AchievementEarned events, claim
    /// dispatch, and the ListPendingClaims refresh flow.
    ///
    /// All public event invocations are dispatched via Callable.From(...).CallDeferred
    /// so handlers always run on the Godot main thread (NetworkClient deserialises on
    /// its background poll thread).
    /// </summary>
    public sealed class AchievementService : NetworkService
    {
        private readonly NetworkClient _net;
        /// <summary>
        /// This is the ordered queue exposed through PendingClaims. The handlers add to it and
        /// remove from it together with _pendingSet, so each entry has a matching key there.
        /// </summary>
        private readonly List<PendingClaimInfo> _pending = new();
        /// <summary>
        /// Holds (achievementId, level) keys for constant-time duplicate checks, so a second earned
        /// message for the same pair leaves the list unchanged.
        /// </summary>
        private readonly HashSet<(string, int)> _pendingSet = new();
        private readonly object _refreshLock = new();
        /// <summary>
        /// Holds the task source of the list request that is waiting for a response, or null. It is
        /// read and swapped only under _refreshLock, so concurrent callers share one request.
        /// </summary>
        private TaskCompletionSource<IReadOnlyList<PendingClaimInfo>> _inflightRefresh;

        public event Action PendingClaimsChanged;
        public event Action<PendingClaimInfo> AchievementEarned;
        public event Action<ClaimAchievementRewardResponse> ClaimResponseReceived;

        public AchievementService(NetworkClient net) : base(net)
        {
            _net = net;
            Subscribe<AchievementEarnedMessage>(MessageType.AchievementEarnedMessage, OnAchievementEarned);
            Subscribe<ClaimAchievementRewardResponse>(MessageType.ClaimAchievementRewardResponse, OnClaimResponse);
            Subscribe<ListPendingClaimsResponse>(MessageType.ListPendingClaimsResponse, OnListPendingClaimsResponse);
        }

        /// <summary>
        /// Returns the live list rather than a copy, so callers see later changes made by the
        /// handlers.
        /// </summary>
        public IReadOnlyList<PendingClaimInfo> PendingClaims => _pending;
        public int PendingCount => _pending.Count;

        /// <summary>
        /// Returns true if the queue contains any pending claim tied to the given achievementId
        /// at any level.
        /// </summary>
        public bool HasPendingForAchievement(string achievementId)
        {
            // A null or empty id matches nothing, so it returns false before the scan starts.
            if (string.IsNullOrEmpty(achievementId)) return false;
            for (int i = 0; i < _pending.Count; i++)
                if (_pending[i].AchievementId == achievementId) return true;
            return false;
        }

        /// <summary>
        /// Matches both id and level exactly through the key set. The handlers never insert empty
        /// ids, so an empty id always gives false.
        /// </summary>
        public bool HasPendingClaim(string achievementId, int level)
            => _pendingSet.Contains((achievementId, level));

        /// <summary>
        /// Highest pending level for an achievement, or 0 if no pending claims for it.
        /// </summary>
        public int HighestPendingLevel(string achievementId)
        {
            // The search starts at 0, so an id with no entries returns 0. For example, pending
            // levels 1 and 3 for the same id give 3.
            int max = 0;
            for (int i = 0; i < _pending.Count; i++)
                if (_pending[i].AchievementId == achievementId && _pending[i].Level > max)
                    max = _pending[i].Level;
            return max;
        }

        // ─── Refresh ───

        public Task<IReadOnlyList<PendingClaimInfo>> RefreshPendingClaimsAsync(int timeoutMs = 10000)
        {
            // When offline, the call returns a copy of the cached queue at once and sends nothing.
            // Because it is a copy, later changes do not alter the caller's result.
            if (!_net.IsConnected || !_net.IsAuthenticated)
            {
                GD.Print("AchievementService: RefreshPendingClaims called while offline; returning cached list");
                return Task.FromResult<IReadOnlyList<PendingClaimInfo>>(new List<PendingClaimInfo>(_pending));
            }

            TaskCompletionSource<IReadOnlyList<PendingClaimInfo>> tcs;
            bool isFirst;

            // Only one request may be outstanding. A caller that arrives while one is pending gets
            // the same task back, and no second request is sent.
            lock (_refreshLock)
            {
                if (_inflightRefresh is not null)
                    return _inflightRefresh.Task;

                // RunContinuationsAsynchronously stops awaiters' continuations from running inline
                // inside the handler or the watchdog that completes the task.
                tcs = new TaskCompletionSource<IReadOnlyList<PendingClaimInfo>>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                _inflightRefresh = tcs;
                isFirst = true;
            }

            if (isFirst)
            {
                // The watchdog starts before the send, so a request that never gets an answer
                // still resolves after timeoutMs. Its task is discarded rather than awaited.
                _ = WatchdogAsync(tcs, timeoutMs);
                try
                {
                    // An empty player id is sent when none is known yet.
                    _net.Send<ListPendingClaimsRequest>(
                        MessageType.ListPendingClaimsRequest,
                        GameManager.Instance.MyTitlePlayerId ?? "",
                        new ListPendingClaimsRequest { Reserved = 0 },
                        DeliveryMethod.ReliableOrdered);
                    GD.Print("AchievementService: sent ListPendingClaimsRequest");
                }
                catch (Exception ex)
                {
                    GD.PushWarning("AchievementService: failed to send ListPendingClaimsRequest: " + ex.Message);
                    // If the send throws, the task is resolved right away with a copy of the
                    // cached queue and the in-flight slot is cleared, so a later call can try
                    // again.
                    CompleteInflight(new List<PendingClaimInfo>(_pending));
                }
            }

            return tcs.Task;
        }

        // ─── Claim ───

        public void SendClaimRequest(string achievementId, int level)
        {
            // Rejects empty ids and levels of 0 or below. These are the same bounds the inbound
            // handlers use when they accept entries.
            if (string.IsNullOrEmpty(achievementId) || level <= 0)
            {
                GD.PushWarning($"AchievementService: invalid claim request id='{achievementId}' level={level}");
                return;
            }
            // A claim made while offline is dropped with a warning only, and no response event
            // follows.
            if (!_net.IsConnected || !_net.IsAuthenticated)
            {
                GD.PushWarning("AchievementService: SendClaimRequest called while offline");
                return;
            }

            var req = new ClaimAchievementRewardRequest
            {
                AchievementId = achievementId,
                Level = level
            };
            // Sending does not change the local queue. The entry is removed only when a successful
            // ClaimAchievementRewardResponse arrives.
            _net.Send<ClaimAchievementRewardRequest>(
                MessageType.ClaimAchievementRewardRequest,
                GameManager.Instance.MyTitlePlayerId ?? "",
                req,
                DeliveryMethod.ReliableOrdered);
            GD.Print($"AchievementService: sent ClaimAchievementReward id={achievementId} level={level}");
        }

        // ─── Inbound handlers (background thread -> dispatch to main) ───

        private void OnAchievementEarned(AchievementEarnedMessage msg)
        {
            // Messages without an id or with a non-positive level are ignored, and no event is
            // raised.
            if (string.IsNullOrEmpty(msg.AchievementId) || msg.Level <= 0) return;

            // Missing Farsi texts become empty strings, so subscribers need no null checks.
            var info = new PendingClaimInfo
            {
                AchievementId = msg.AchievementId,
                Level = msg.Level,
                FarsiTitle = msg.FarsiTitle ?? string.Empty,
                FarsiDescription = msg.FarsiDescription ?? string.Empty,
                EarnedAt = msg.EarnedAt
            };

            var key = (info.AchievementId, info.Level);
            // Add returns false for an (id, level) pair that is already present, and that selects
            // the duplicate branch below.
            if (_pendingSet.Add(key))
            {
                _pending.Add(info);
                // Both events are posted after the list has been updated, so a subscriber that
                // reads PendingClaims inside AchievementEarned finds the new entry there.
                Callable.From(() =>
                {
                    AchievementEarned?.Invoke(info);
                    PendingClaimsChanged?.Invoke();
                }).CallDeferred();
            }
            else
            {
                // Duplicate-by-key — still fire AchievementEarned so toasts still light up
                // Duplicates change no list, so only AchievementEarned fires, not
                // PendingClaimsChanged.
                Callable.From(() => AchievementEarned?.Invoke(info)).CallDeferred();
            }
        }

        private void OnClaimResponse(ClaimAchievementRewardResponse msg)
        {
            // Remove from the tracking structures BEFORE dispatching events so
            // any subscriber's first read of PendingClaims already reflects the
            // post-claim state.
            if (msg.Success && !string.IsNullOrEmpty(msg.AchievementId) && msg.Level > 0)
            {
                // The key is removed first, and the list scan runs only if the key was tracked. A
                // claim that was never tracked therefore leaves the list unchanged.
                var key = (msg.AchievementId, msg.Level);
                if (_pendingSet.Remove(key))
                {
                    // Linear scan: the queue is small.
                    for (int i = _pending.Count - 1; i >= 0; i--)
                    {
                        // Scanning backwards keeps the indices valid during RemoveAt, and it
                        // removes every entry with this id and level.
                        if (_pending[i].AchievementId == msg.AchievementId &&
                            _pending[i].Level == msg.Level)
                            _pending.RemoveAt(i);
                    }
                }
                // An untracked claim still forwards the response so the UI can react.

                Callable.From(() =>
                {
                    // PendingClaimsChanged fires on every successful claim, even when nothing was
                    // removed.
                    ClaimResponseReceived?.Invoke(msg);
                    PendingClaimsChanged?.Invoke();
                }).CallDeferred();
            }
            else
            {
                // Failure path — no local state change, just forward
                Callable.From(() => ClaimResponseReceived?.Invoke(msg)).CallDeferred();
            }
        }

        private void OnListPendingClaimsResponse(ListPendingClaimsResponse msg)
        {
            // A null claim array is treated as empty, which clears the local queue.
            var incoming = msg.PendingClaims ?? System.Array.Empty<PendingClaimInfo>();

            // Replace tracked structures wholesale (server response is authoritative).
            _pending.Clear();
            _pendingSet.Clear();
            foreach (var info in incoming)
            {
                // Entries without an id or with a non-positive level are skipped, and only the
                // first occurrence of a repeated pair is kept.
                if (string.IsNullOrEmpty(info.AchievementId) || info.Level <= 0) continue;
                var key = (info.AchievementId, info.Level);
                if (_pendingSet.Add(key))
                    _pending.Add(info);
            }

            // Take the snapshot BEFORE dispatching (so the awaiter sees a stable list).
            var snapshot = new List<PendingClaimInfo>(_pending);
            // Resolves any RefreshPendingClaimsAsync task that is waiting. A response that arrives
            // with no request pending only updates the queue.
            CompleteInflight(snapshot);

            Callable.From(() => PendingClaimsChanged?.Invoke()).CallDeferred();
        }

        // ─── Watchdog ───

        private async Task WatchdogAsync(
            TaskCompletionSource<IReadOnlyList<PendingClaimInfo>> tcs,
            int timeoutMs)
        {
            // Races the request task against a delay. If the response arrives first, the watchdog
            // does nothing.
            var winner = await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs)).ConfigureAwait(false);
            if (winner != tcs.Task)
            {
                lock (_refreshLock)
                {
                    // The slot is cleared only if it still holds this request, so a newer refresh
                    // that started after a completion is left alone.
                    if (ReferenceEquals(_inflightRefresh, tcs))
                        _inflightRefresh = null;
                }
                GD.PushWarning($"AchievementService: ListPendingClaims timed out after {timeoutMs}ms; resolving with cached list");
                // TrySetResult is used because a response may complete the same task. Whichever
                // completion comes second is ignored.
                tcs.TrySetResult(new List<PendingClaimInfo>(_pending));
            }
        }

        /// <summary>
        /// Takes and clears the in-flight slot under the lock, then completes the task outside it.
        /// It does nothing when no request is pending.
        /// </summary>
        private void CompleteInflight(IReadOnlyList<PendingClaimInfo> snapshot)
        {
            TaskCompletionSource<IReadOnlyList<PendingClaimInfo>> tcs;
            lock (_refreshLock)
            {
                tcs = _inflightRefresh;
                _inflightRefresh = null;
            }
            tcs?.TrySetResult(snapshot);
        }

        /// <summary>
        /// Refresh callers that are still waiting receive an empty list rather than the cached
        /// queue, and then both tracking structures are cleared.
        /// </summary>
        protected override void OnDisposed()
        {
            lock (_refreshLock)
            {
                _inflightRefresh?.TrySetResult(new List<PendingClaimInfo>());
                _inflightRefresh = null;
            }
            _pending.Clear();
            _pendingSet.Clear();
        }
    }
}
