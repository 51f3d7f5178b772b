/*
 * The kinds a toast can have: info, success, warning, or error.
 */
namespace Calbemex;

public enum ToastType
{
    Info,
    Success,
    Warning,
    Error
}
