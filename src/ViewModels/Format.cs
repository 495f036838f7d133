/*
 * Turns raw model values into display text and brushes for the views: amounts in rubles, ISO dates
 * in local time, byte counts, durations, status labels and colours, country flags and user titles.
 * The fixed palette colours are shared with StatusBrush and are public for other views. Every
 * method is static and has no state.
 */
using System;
using System.Globalization;
using System.Linq;
using Avalonia.Media;
using EldaTor.Models;

namespace EldaTor.ViewModels;

public static class Format
{
    public static readonly Color Bg0 = Color.Parse("#03100A");
    public static readonly Color Bg1 = Color.Parse("#062A1B");
    public static readonly Color Mint = Color.Parse("#7CFFC4");
    public static readonly Color Green400 = Color.Parse("#2BD97F");
    public static readonly Color TextDim = Color.Parse("#9CC9B3");
    public static readonly Color Danger = Color.Parse("#FF6B6B");
    public static readonly Color Warn = Color.Parse("#FFC857");
    public static readonly Color Ice = Color.Parse("#7CC8FF");

    public static string Rub(double value)
    {
        // Values within half a kopeck of a whole number are printed without decimals. For example,
        // 199.999 passes the check, and N0 rounds it to 200, giving "200 ₽".
        bool whole = Math.Abs(value - Math.Round(value)) < 0.005;
        return value.ToString(whole ? "N0" : "N2", CultureInfo.GetCultureInfo("ru-RU")) + " ₽";
    }

    public static string Date(string? iso)
    {
        if (string.IsNullOrWhiteSpace(iso) || !DateTimeOffset.TryParse(iso, out var dt))
        {
            return "—";
        }

        return dt.ToLocalTime().ToString("dd.MM.yyyy");
    }

    public static string DateTime(string? iso)
    {
        if (string.IsNullOrWhiteSpace(iso) || !DateTimeOffset.TryParse(iso, out var dt))
        {
            return "—";
        }

        return dt.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
    }

    /// <summary>
    /// Units step by 1024 and stop at ТБ. For example, 5000000 gives 4882.8 КБ, then 4.77 МБ, which
    /// prints as "4.8 МБ" with the current culture's decimal separator.
    /// </summary>
    public static string Bytes(long bytes)
    {
        if (bytes < 1024)
        {
            return $"{bytes} Б";
        }

        double value = bytes / 1024.0;
        string[] units = ["КБ", "МБ", "ГБ", "ТБ"];
        int i = 0;
        while (value >= 1024 && i < units.Length - 1)
        {
            value /= 1024;
            i++;
        }

        return value.ToString(value >= 10 ? "0" : "0.0") + " " + units[i];
    }

    /// <summary>
    /// Negative input counts as zero, and each range shows its two largest units with remainders
    /// cut off. For example, 90061 s gives "1 д 1 ч".
    /// </summary>
    public static string Duration(long seconds)
    {
        long s = Math.Max(0, seconds);
        if (s < 60)
        {
            return $"{s} с";
        }

        if (s < 3600)
        {
            return $"{s / 60} мин";
        }

        if (s < 86400)
        {
            return $"{s / 3600} ч {s % 3600 / 60} мин";
        }

        return $"{s / 86400} д {s % 86400 / 3600} ч";
    }

    /// <summary>
    /// Milliseconds are cut to whole seconds, and hours appear only when non-zero. For example,
    /// 3723000 ms gives "01:02:03", and 65000 ms gives "01:05".
    /// </summary>
    public static string Elapsed(long ms)
    {
        long t = Math.Max(0, ms / 1000);
        long h = t / 3600;
        long m = (t % 3600) / 60;
        long s = t % 60;
        return h > 0 ? $"{h:00}:{m:00}:{s:00}" : $"{m:00}:{s:00}";
    }

    public static string StatusLabel(string? status) => status switch
    {
        "active" => "Активна",
        "expiring" => "Скоро истечёт",
        "expired" => "Истекла",
        "frozen" => "Заморожена",
        "disabled" => "Отключена",
        "limited" => "Лимит трафика",
        _ => status!,
    };

    /// <summary>
    /// Any status not listed, including null, is drawn in the danger colour.
    /// </summary>
    public static IBrush StatusBrush(string? status) => status switch
    {
        "active" => new SolidColorBrush(Green400),
        "expiring" or "limited" => new SolidColorBrush(Warn),
        "frozen" => new SolidColorBrush(Ice),
        _ => new SolidColorBrush(Danger),
    };

    public static string TopupStatus(string? status) => status switch
    {
        "pending" => "Ожидает оплаты",
        "paid" => "Оплачено",
        "cancelled" => "Отменено",
        "expired" => "Истекло",
        _ => status!,
    };

    /// <summary>
    /// Builds a flag from Unicode regional indicator symbols, which platforms that support flag
    /// emoji show as a flag; anything that is not two ASCII letters gets the globe.
    /// </summary>
    public static string Flag(string? code)
    {
        if (code is not { Length: 2 })
        {
            return "🌐";
        }

        string upper = code.ToUpperInvariant();
        if (upper.Any(static c => c is < 'A' or > 'Z'))
        {
            return "🌐";
        }

        // Each letter is mapped onto the regional indicator block. For example, "ru" becomes "RU",
        // and R, which is 17 letters after A, gives 0x1F1F7.
        int a = 0x1F1E6 + (upper[0] - 'A');
        int b = 0x1F1E6 + (upper[1] - 'A');
        return char.ConvertFromUtf32(a) + char.ConvertFromUtf32(b);
    }

    /// <summary>
    /// Falls back to the numeric id when the username is empty or blank.
    /// </summary>
    public static string UserTitle(UserInfo user)
        => !string.IsNullOrWhiteSpace(user.Username) ? $"@{user.Username}" : $"ID {user.Id}";
}
