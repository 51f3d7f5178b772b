/*
 * Sets up a toast from a message and its Info, Success, Warning or Error type.
 */
namespace Calbemex;

public interface IToast
{
    void Configure(string message, ToastType type);
}
