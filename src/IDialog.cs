/*
 * Sets up a dialog from a title, a message, a list of buttons and a separate list of callbacks.
 */
using System;
using System.Collections.Generic;

namespace Calbemex;

public interface IDialog
{
    void Configure(string title, string message, IReadOnlyList<DialogButton> buttons, IReadOnlyList<Action> callbacks);
}
