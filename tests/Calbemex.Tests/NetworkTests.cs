/*
 * Checks that a chat message sent through NetworkClient reaches a bare LiteNetLib peer, is decoded
 * there with the shared MessageSerializer, and that the peer's reply comes back to the handler
 * subscribed for ChatMessage. Neither side runs its own event thread, so the test drives both by
 * polling them in turn until a condition holds or five seconds pass.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Threading;
using Calbemex;
using LiteNetLib;
using LiteNetLib.Utils;
using SilverArc;
using SilverArc.Messages;
using Xunit;

namespace Calbemex.Tests;

public class NetworkTests
{
    [Fact]
    public void ChatMessage_RoundTripsThroughClientSendAndDispatch()
    {
        // A bare LiteNetLib peer stands in for the server: it answers each chat with one of its own.
        var listener = new EventBasedNetListener();
        var server = new NetManager(listener);
        // AcceptIfKey rejects requests with any other key, so a successful connect shows the
        // client presents the shared connection key.
        listener.ConnectionRequestEvent += request => request.AcceptIfKey(SilverArcInfo.ConnectionKey);
        listener.NetworkReceiveEvent += (peer, reader, channel, delivery) =>
        {
            var incoming = MessageSerializer.ReadGameMessage(reader);
            var chat = MessageSerializer.ReadMessageData<ChatMessageData>(incoming);
            var writer = new NetDataWriter();
            // The reply prefixes the text, swaps the sender and reuses the incoming Timestamp, so
            // the assertions can tell a real reply from an echo.
            MessageSerializer.WriteMessage(writer, MessageType.ChatMessage, "server",
                new ChatMessageData { Message = "re: " + chat.Message, SenderName = "opponent", Timestamp = chat.Timestamp });
            peer.Send(writer, DeliveryMethod.ReliableOrdered);
        };
        // Port 0 lets the OS choose a free port, which LocalPort reports back to the client below.
        Assert.True(server.Start(IPAddress.Loopback, IPAddress.IPv6None, 0));

        var client = new NetworkClient();
        ChatMessageData? received = null;
        client.Subscribe<ChatMessageData>(MessageType.ChatMessage, data => received = data);
        try
        {
            client.Configure("127.0.0.1", server.LocalPort);
            client.Connect();
            Assert.True(Pump(server, client, () => client.IsConnected), "client did not connect");

            // Non-ASCII text checks that multi-byte characters survive serialization in both
            // directions.
            client.Send(MessageType.ChatMessage, new ChatMessageData { Message = "سلام", SenderName = "me", Timestamp = 42 });
            Assert.True(Pump(server, client, () => received != null), "no reply reached the handler");
            Assert.Equal("re: سلام", received!.Message);
            Assert.Equal("opponent", received.SenderName);
            Assert.Equal(42, received.Timestamp);
        }
        finally
        {
            // Runs even when an assertion fails, so neither socket stays bound after the test.
            client.Shutdown();
            server.Stop();
        }
    }

    /// <summary>
    /// Sleeps 10 ms between polls and gives up after 5000 ms; done() is checked once more after the
    /// loop so a condition met on the last poll still counts.
    /// </summary>
    private static bool Pump(NetManager server, NetworkClient client, Func<bool> done)
    {
        var clock = Stopwatch.StartNew();
        while (!done() && clock.ElapsedMilliseconds < 5000)
        {
            server.PollEvents();
            client.PollEvents();
            Thread.Sleep(10);
        }
        return done();
    }
}
