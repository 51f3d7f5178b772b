using System;
using LiteNetLib.Utils;
using MessagePack;
using MessagePack.Resolvers;

namespace SilverArc.Messages;

/// <summary>One received frame: its type, the sender's player id and the payload bytes (a copy).</summary>
public sealed class GameMessage
{
    public MessageType Type { get; set; }
    public string PlayerId { get; set; } = "";
    public byte[] Data { get; set; } = Array.Empty<byte>();
}

public static class MessagePackConfig
{
    private static MessagePackSerializerOptions? _options;

    /// <summary>Payloads are keyed by member name (contractless), so DTOs need no attributes.</summary>
    public static MessagePackSerializerOptions Options
    {
        get { Initialize(); return _options!; }
    }

    public static void Initialize()
    {
        _options ??= MessagePackSerializerOptions.Standard
            .WithResolver(ContractlessStandardResolver.Instance)
            .WithSecurity(MessagePackSecurity.UntrustedData);
    }
}

/// <summary>
/// Frame layout: ushort MessageType, string PlayerId (LiteNetLib Put(string)), int payload length,
/// payload bytes (MessagePack, contractless).
/// </summary>
public static class MessageSerializer
{
    public static void WriteMessage<T>(NetDataWriter writer, MessageType type, string playerId, T data)
    {
        byte[] payload = MessagePackSerializer.Serialize(data, MessagePackConfig.Options);
        writer.Put((ushort)type);
        writer.Put(playerId ?? "");
        writer.Put(payload.Length);
        writer.Put(payload);
    }

    /// <summary>Copies the payload out, so the message outlives a recycled packet reader.</summary>
    public static GameMessage ReadGameMessage(NetDataReader reader)
    {
        var message = new GameMessage { Type = (MessageType)reader.GetUShort(), PlayerId = reader.GetString() };
        int length = reader.GetInt();
        message.Data = new byte[length];
        reader.GetBytes(message.Data, length);
        return message;
    }

    public static T ReadMessageData<T>(GameMessage message)
        => MessagePackSerializer.Deserialize<T>(message.Data, MessagePackConfig.Options);
}

public class HeartbeatData
{
    public long timestamp { get; set; }
}
