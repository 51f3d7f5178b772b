/*
 * Sets up a text-entry dialog with labels, initial text, a secret flag, and a confirm callback
 * that takes a string.
 */
using System;

namespace Calbemex;

public interface IInputDialog
{
    void Configure(string title, string message, string placeholder, string initialText, string confirmText, string confirmStyle, bool secret, Action<string> onConfirm);
}
