/*
 * Three board looks to choose from: colorful, monochrome, or white frame.
 */
namespace Calbemex;

public enum SnlBoardStyle
{
    Colorful,
    Monochrome,
    WhiteFrame
}
