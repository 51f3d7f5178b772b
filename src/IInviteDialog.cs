/*
 * Shows a friend invite message with separate accept and decline callbacks.
 */
using System;
using SilverArc.Messages;

namespace Calbemex;

public interface IInviteDialog
{
    void Configure(FriendInviteMessage invite, Action onAccept, Action onDecline);
}
