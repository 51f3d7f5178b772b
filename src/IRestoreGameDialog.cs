/*
 * Shows a game restore prompt with callbacks for joining or resigning.
 */
using System;
using SilverArc.Messages;

namespace Calbemex;

public interface IRestoreGameDialog
{
    void Configure(GameRestorePromptMessage prompt, Action onJoin, Action onResign);
}
