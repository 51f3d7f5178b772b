using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Godot;
using LiteNetLib;
using SilverArc.Messages;
using SilverArc.Shared.Extensions;

namespace Calbemex;

/// <summary>
/// Claims rewards from the server via ClaimRewardMessage → ClaimRewardResponseMessage.
/// The server's response completes the pending claim so this service can fire
/// <see cref="RewardClaimed"/>.
///
/// Simulator fallback: when the user is not logged in (e.g. debug from the
/// main menu), the service synthesises a dummy reward by key after a short
/// delay so the UI flow can be exercised without a live server connection.
/// </summary>
public class RewardService : NetworkService
{
    private readonly NetworkClient _net;

    // Fires once a claim completes successfully, so any UI can
    // react independently of the awaiting caller.
    public event Action<CollectableRewardData> RewardClaimed;

    // One outstanding claim per rewardKey; HandleClaimRewardResponse either
    // completes, faults, or ignores the TCS (orphan).
    private readonly Dictionary<string, TaskCompletionSource<CollectableRewardData>> _pending = new();
    private readonly object _pendingLock = new();

    public RewardService(NetworkClient net) : base(net)
    {
        _net = net;
        Subscribe<ClaimRewardResponseMessage>(MessageType.ClaimRewardResponse, HandleClaimRewardResponse);
    }

    /// <summary>
    /// Completes with the server's reward, or throws on an empty key, on a claim already in flight
    /// for the same key, on timeout, or with the server's failure message. Offline it returns a
    /// synthesised reward and never raises RewardClaimed.
    /// </summary>
    public async Task<CollectableRewardData> ClaimRewardAsync(string rewardKey, string source, int timeoutMs = 10000)
    {
        if (string.IsNullOrEmpty(rewardKey))
            throw new ArgumentException("rewardKey required", nameof(rewardKey));

        // ---------- Simulator fallback (no live server) ----------
        if (!GameManager.Instance.IsLoggedIn || !_net.IsConnected || !_net.IsAuthenticated)
        {
            // The short delay lets the claim UI go through its waiting state offline as it would
            // online.
            await Task.Delay(150);
            return SynthesizeDummyResult(rewardKey, source);
        }

        // ---------- Happy path: talk to the dispatcher ----------
        var tcs = new TaskCompletionSource<CollectableRewardData>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        // The key is registered before the send so a fast response can always find its completion
        // source.
        lock (_pendingLock)
        {
            if (_pending.ContainsKey(rewardKey))
                throw new InvalidOperationException($"Claim already inflight for {rewardKey}");
            _pending[rewardKey] = tcs;
        }

        try
        {
            var msg = new ClaimRewardMessage(rewardKey, source);
            _net.Send(MessageType.ClaimRewardRequest, GameManager.Instance.MyTitlePlayerId ?? "", msg, DeliveryMethod.ReliableOrdered);
            GD.Print($"RewardService: ClaimReward sent key={rewardKey} source={source}");

            // Timing out here leaves the source unfinished. The finally block drops it, so a late
            // response is logged as an orphan.
            var winner = await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs));
            if (winner != tcs.Task)
                throw new TimeoutException($"ClaimReward timed out after {timeoutMs}ms");

            // Already finished at this point. Awaiting rethrows a fault set by the response
            // handler as the server's exception.
            var reward = await tcs.Task;
            RewardClaimed?.Invoke(reward);
            return reward;
        }
        finally
        {
            // Runs on success, fault and timeout alike, so the same key can be claimed again
            // afterwards.
            lock (_pendingLock) _pending.Remove(rewardKey);
        }
    }

    private void HandleClaimRewardResponse(ClaimRewardResponseMessage msg)
    {
        // A missing reward is treated as an empty key and can only match through the
        // single-pending fallback below.
        var key = msg.ClaimedReward?.Key ?? "";

        TaskCompletionSource<CollectableRewardData> tcs = null;
        lock (_pendingLock)
        {
            // Primary match: exact key the client originally asked for.
            if (!string.IsNullOrEmpty(key) && _pending.TryGetValue(key, out var keyed))
            {
                tcs = keyed;
            }
            // Defensive fallback: if the server sent a null/empty reward payload
            // (e.g. an error path that drops the record), match to the single
            // in-flight claim so the caller doesn't hang.
            else if (string.IsNullOrEmpty(key) && _pending.Count == 1)
            {
                // Only reached when exactly one claim is pending, so the first entry is the only
                // one.
                foreach (var kv in _pending) { tcs = kv.Value; break; }
                GD.PushWarning("RewardService: response had empty key, matched by single-pending fallback");
            }
        }

        if (tcs == null)
        {
            GD.PushWarning($"RewardService: orphan ClaimRewardResponse success={msg.Success} key={key} message={msg.Message}");
            return;
        }

        // A success flag with a null reward still faults the claim. TrySet is used because the
        // caller may already have given up.
        if (msg.Success && msg.ClaimedReward != null)
            tcs.TrySetResult(msg.ClaimedReward);
        else
            tcs.TrySetException(new InvalidOperationException(
                string.IsNullOrEmpty(msg.Message) ? "Claim failed" : msg.Message));
    }

    // Per-key template for the simulator.
    private static readonly Dictionary<string, (int coins, int gems, int xp, int level, string title)> DummyRewards = new()
    {
        ["level_up_2"]           = (2500, 500, 100, 2, "ارتقا به لول ۲"),
        ["daily_reward"]         = (1000, 50, 50, 3, "جایزه روزانه"),
        ["achievement_complete"] = (0, 20, 30, 1, "دستاورد تکمیل شد"),
        ["welcome_bonus"]        = (5000, 100, 0, 1, "پاداش خوش\u200Cآمدگویی"),
        ["tournament_reward"]    = (10000, 250, 200, 5, "پاداش تورنومنت"),
    };

    /// <summary>
    /// Unknown keys get a generic 100 coins, 10 gems and 25 xp at level 1, titled with the key
    /// itself.
    /// </summary>
    private static CollectableRewardData SynthesizeDummyResult(string rewardKey, string source)
    {
        if (DummyRewards.TryGetValue(rewardKey, out var t))
        {
            return new CollectableRewardData
            {
                Key = rewardKey,
                Source = source,
                CoinAmount = t.coins,
                GemAmount = t.gems,
                XpAmount = t.xp,
                Level = t.level,
                Title = t.title,
                Description = ""
            };
        }
        return new CollectableRewardData
        {
            Key = rewardKey,
            Source = source,
            CoinAmount = 100,
            GemAmount = 10,
            XpAmount = 25,
            Level = 1,
            Title = rewardKey,
        };
    }
}
