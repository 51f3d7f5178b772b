/*
 * A disposable view that presents game snapshots and raises IntentSubmitted with game intents.
 */
using System;

namespace Calbemex;

public interface IGameView : IDisposable
{
    void Present(IGameSnapshot snapshot);
    
    event Action<IGameIntent>? IntentSubmitted;
}
