/*
 * An intent that a game view submits, tagged with its game type string.
 */
namespace Calbemex;

public interface IGameIntent
{
    string GameType { get; }
}
