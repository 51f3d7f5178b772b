namespace Calbemex;

/// <summary>
/// One dialog button: its label and a colour style name ("blue", "green", "red", "gray").
/// </summary>
public readonly record struct DialogButton(string Text, string Style);
