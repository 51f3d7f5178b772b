namespace Calbemex;

/// <summary>
/// یه بار نگاشت gameType به نام فارسی + path آیکن. تا صفحاتی که اطلاعات
/// بازی نمایش میدن همه یک منبع حقیقت داشته باشن
/// و با هم نام/آیکن‌شون share کن.
///
/// پشتیبانی می‌کنیم هر دو فرمت:
///   - string از سمت سرور: "Backgammon" / "Ludo" / "SnakesAndLadders"
///   - string سمت کلاینت: "backgammon" / "ludo" / "snakeLadder"
/// </summary>
public static class GameTypeDisplay
{
    public const string Backgammon = "Backgammon";
    public const string Ludo = "Ludo";
    public const string SnakesAndLadders = "SnakesAndLadders";

    /// <summary>
    /// Matching is case-sensitive, so both the server and client spellings are listed. Null or
    /// empty falls back to the backgammon name, and any other value is shown as given.
    /// </summary>
    public static string GetName(string gameType) => gameType switch
    {
        "backgammon" or Backgammon => "تخته نرد",
        "ludo" or Ludo => "منچ",
        "snakeLadder" or SnakesAndLadders or "SnakeLadder" => "مار و پله",
        _ => string.IsNullOrEmpty(gameType) ? "تخته نرد" : gameType,
    };

    /// <summary>
    /// Unknown, null or empty types get the dice icon.
    /// </summary>
    public static string GetIconPath(string gameType) => gameType switch
    {
        "backgammon" or Backgammon => "res://assets/ui/game_icons/Backgammon.png",
        "ludo" or Ludo => "res://assets/ui/game_icons/Ludo.png",
        "snakeLadder" or SnakesAndLadders or "SnakeLadder" => "res://assets/ui/game_icons/SnakeLadder.png",
        _ => "res://assets/ui/icons/Icon_Dice.png",
    };

    /// <summary>ضربدر مخفف سکه برای نمایش: 213000 → "213k", 1500000 → "1.5m".</summary>
    public static string FormatCoins(long amount)
    {
        // Whole values print without a fraction (2000000 → "2m"), and other values keep one digit.
        // Negative amounts skip both branches and print in full, e.g. "-5000".
        if (amount >= 1_000_000)
        {
            double m = amount / 1_000_000.0;
            return (m % 1 == 0 ? $"{(long)m}" : $"{m:0.#}") + "m";
        }
        if (amount >= 1_000)
        {
            double k = amount / 1_000.0;
            return (k % 1 == 0 ? $"{(long)k}" : $"{k:0.#}") + "k";
        }
        return amount.ToString();
    }
}
