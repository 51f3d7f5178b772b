using PlayFab;
using System;

namespace Calbemex;

/// <summary>
/// Translates PlayFab login error codes into Persian for the login page.
/// Known codes are mapped to a human message; anything else falls back to
/// a generic auth-error message with the server's text appended.
/// </summary>
public static class AuthErrorMessages
{
    /// <summary>Maps a PlayFab login error to a Persian message.</summary>
    public static string ToPersian(PlayFabError error)
    {
        switch (error.Error)
        {
            // Unknown-account and wrong-credential codes share one message, so the page does not
            // reveal which part was wrong.
            case PlayFabErrorCode.InvalidUsernameOrPassword:
            case PlayFabErrorCode.InvalidPassword:
            case PlayFabErrorCode.InvalidUsername:
            case PlayFabErrorCode.InvalidEmailOrPassword:
            case PlayFabErrorCode.AccountNotFound:
                return "نام کاربری یا رمز عبور اشتباه است";
            case PlayFabErrorCode.AccountBanned:
                return "این حساب مسدود شده است";
            case PlayFabErrorCode.AccountDeleted:
                return "این حساب حذف شده است";
            case PlayFabErrorCode.InvalidEmailAddress:
                return "آدرس ایمیل نامعتبر است";
            case PlayFabErrorCode.UsernameNotAvailable:
                return "این نام کاربری قبلاً ثبت شده است";
            case PlayFabErrorCode.EmailAddressNotAvailable:
                return "این ایمیل قبلاً ثبت شده است";
            case PlayFabErrorCode.InvalidParams:
            case PlayFabErrorCode.InvalidRequest:
                return FormatInvalidParams(error);
            // Timeouts and service outages share a retry message since the player can only try
            // again.
            case PlayFabErrorCode.ConnectionTimeout:
            case PlayFabErrorCode.ServiceUnavailable:
                return "خطا در ارتباط با سرور، لطفاً دوباره تلاش کنید";
            default:
                // Unmapped codes keep the server's own English text after the Persian prefix so
                // the cause stays visible.
                return string.IsNullOrEmpty(error.ErrorMessage)
                    ? "خطا در ورود"
                    : "خطا در ورود: " + error.ErrorMessage;
        }
    }

    private static string FormatInvalidParams(PlayFabError error)
    {
        // A null message becomes empty, so the checks below fall through to the generic
        // invalid-input text.
        string msg = error.ErrorMessage ?? string.Empty;
        // Matching is case-insensitive on substrings, so any message naming a password or username
        // field, or the general input-parameters wording, is reported as a credential problem.
        if (msg.Contains("Password", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("Username", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("input parameters", StringComparison.OrdinalIgnoreCase))
        {
            return "نام کاربری یا رمز عبور نامعتبر است";
        }

        return "ورودی نامعتبر است";
    }
}
