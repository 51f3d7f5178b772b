/*
 * Chooses whether an avatar covers the full body or only the head.
 */
namespace Calbemex;

public enum AvatarRegion
{
    FullBody,
    Head
}
