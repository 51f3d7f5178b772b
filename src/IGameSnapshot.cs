/*
 * A snapshot that a game view presents, identified only by its game type string.
 */
namespace Calbemex;

public interface IGameSnapshot
{
    string GameType { get; }
}
