/*
 * Sends and receives chat messages through the base service's router. An outgoing message is
 * stamped with the local player's id, name and a UTC Unix-millisecond time, sent, logged, then
 * raised to MessageSent listeners. Inbound chat messages are logged and forwarded to
 * MessageReceived.
 */
using System;
using Godot;
using SilverArc.Messages;

namespace Calbemex;
public class ChatService : NetworkService
{
    public event Action<ChatMessageData>? MessageReceived;
    public event Action<ChatMessageData>? MessageSent;

    public ChatService(NetworkClient net) : base(net)
    {
        Subscribe<ChatMessageData>(MessageType.ChatMessage, OnChatMessage);
    }

    public void SendChatMessage(string message)
    {
        var senderId = GameManager.Instance.MyTitlePlayerId;
        // The name falls back from display name to username to an empty string, so SenderName is
        // never null.
        var senderName = GameManager.Instance.MyDisplayName ?? GameManager.Instance.MyUsername ?? "";
        var data = new ChatMessageData
        {
            Message = message,
            SenderId = senderId,
            SenderName = senderName,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        };
        Router.Send(MessageType.ChatMessage, data);
        GD.Print($"ChatService: sent chat from {senderName}");
        MessageSent?.Invoke(data);
    }

    void OnChatMessage(ChatMessageData msg)
    {
        GD.Print($"ChatService: {msg.SenderName}: {msg.Message}");
        MessageReceived?.Invoke(msg);
    }
}
