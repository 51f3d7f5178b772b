/*
 * Kinds of Ludo board cell, with explicit numeric values that are not consecutive.
 */
namespace Calbemex;

public enum LudoCellType
{
    None = 0,
    Track = 1,
    HomePath = 3,
    StartPosition = 4,
    Center = 6,
    PowerInventory = 7
}
