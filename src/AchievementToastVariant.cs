/*
 * Names three forms an achievement toast can take: earned, claimed, or unlocked legacy.
 */
namespace Calbemex;

public enum AchievementToastVariant
{
    Earned,
    Claimed,
    UnlockedLegacy
}
