/*
 * Subscribes raw or typed handlers to a message type, each call returning an IDisposable, and
 * sends typed data under a message type.
 */
using System;
using SilverArc.Messages;

namespace Calbemex;

public interface IMessageRouter
{
    IDisposable Subscribe(MessageType type, Action<GameMessage> handler);
    
    IDisposable Subscribe<T>(MessageType type, Action<T> handler);
    
    void Send<T>(MessageType type, T data);
}
