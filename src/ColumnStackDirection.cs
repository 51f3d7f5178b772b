/*
 * Gives the two directions a column can stack in: top down or bottom up.
 */
namespace Calbemex;

public enum ColumnStackDirection
{
    TopDown,
    BottomUp
}
