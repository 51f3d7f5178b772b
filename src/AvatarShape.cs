/*
 * Lists the two outlines an avatar can be drawn with: rectangle or circle.
 */
namespace Calbemex;

public enum AvatarShape
{
    Rectangle,
    Circle
}
