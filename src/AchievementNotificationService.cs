/*
 * Prints every achievement-unlocked message that the router delivers to the Godot console,
 * including its level, completion flags and the coin, gem and xp rewards. It keeps no state and
 * raises no events.
 */
using SilverArc.Messages;
using Godot;

namespace Calbemex
{
    /// <summary>
    /// LEGACY: Listens for AchievementUnlockedMessage and logs it. Real-time toasts
    /// flow through <see cref="AchievementService.AchievementEarned"/>.
    /// </summary>
    public sealed class AchievementNotificationService : NetworkService
    {
        public AchievementNotificationService(IMessageRouter router) : base(router)
        {
            // The handler is registered in the constructor, so no separate start call is needed
            // before messages are printed.
            Subscribe<AchievementUnlockedMessage>(MessageType.AchievementUnlockedMessage, OnAchievementUnlocked);
        }

        private void OnAchievementUnlocked(AchievementUnlockedMessage msg)
        {
            GD.Print($"[ACHIEVEMENTS-LEGACY] AchievementUnlocked id={msg.AchievementId} " +
                     $"level={msg.NewLevel} leveledUp={msg.LeveledUp} completed={msg.Completed} " +
                     $"coins={msg.CoinReward} gems={msg.GemReward} xp={msg.XpReward}");
        }
    }
}
