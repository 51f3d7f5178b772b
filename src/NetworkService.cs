using System;
using System.Collections.Generic;
using SilverArc.Messages;

namespace Calbemex
{
    /// <summary>
    /// Base class for feature-module network services (auth, chat, social, etc.).
    /// Manages disposable message subscriptions via IMessageRouter.
    /// </summary>
    public abstract class NetworkService : IDisposable
    {
        protected readonly IMessageRouter Router;
        private bool _disposed;

        private readonly List<IDisposable> _subscriptions = new List<IDisposable>();

        protected NetworkService(IMessageRouter router)
        {
            Router = router;
        }

        /// <summary>Subscribe to a message type; auto-disposed on service disposal.</summary>
        protected void Subscribe<T>(MessageType type, Action<T> handler)
        {
            // Subscriptions made after disposal are ignored, so nothing is left registered on the
            // router.
            if (_disposed) return;
            _subscriptions.Add(Router.Subscribe<T>(type, handler));
        }

        /// <summary>Subscribe to raw messages; auto-disposed on service disposal.</summary>
        protected void Subscribe(MessageType type, Action<GameMessage> handler)
        {
            if (_disposed) return;
            _subscriptions.Add(Router.Subscribe(type, handler));
        }

        public void Dispose()
        {
            // Disposal runs once. Later calls, including from OnDisposed, return early.
            if (_disposed) return;
            _disposed = true;
            foreach (var s in _subscriptions)
            {
                // A failing subscription is swallowed, so the remaining ones are still released.
                try { s.Dispose(); } catch { }
            }
            _subscriptions.Clear();
            // OnDisposed runs after all subscriptions are removed.
            OnDisposed();
        }

        protected virtual void OnDisposed() { }
    }
}
