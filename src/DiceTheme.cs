/*
 * Offers red, green and magenta dice themes, each with an alternate variant.
 */
namespace Calbemex;

public enum DiceTheme
{
    Red,
    RedAlt,
    Green,
    GreenAlt,
    Magenta,
    MagentaAlt
}
