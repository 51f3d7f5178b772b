/*
 * Lists five looks a column can show: normal, available, selected, destination, or disabled.
 */
namespace Calbemex;

public enum ColumnVisualState
{
    Normal,
    Available,
    Selected,
    Destination,
    Disabled
}
