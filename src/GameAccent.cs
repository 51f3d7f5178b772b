/*
 * Lists the three accents a game can use: green, blue, or orange.
 */
namespace Calbemex;

public enum GameAccent
{
    Green,
    Blue,
    Orange
}
