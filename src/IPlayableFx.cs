/*
 * Anything that can play an effect through one parameterless Play call.
 */
namespace Calbemex;

public interface IPlayableFx
{
    void Play();
}
