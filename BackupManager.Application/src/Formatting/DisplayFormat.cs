using System.Globalization;

namespace BackupManager.Application.Formatting;

/// <summary>Размеры и длительности в виде, понятном человеку.</summary>
public static class DisplayFormat
{
    private static readonly string[] Units = ["байт", "КБ", "МБ", "ГБ", "ТБ"];
    private static readonly CultureInfo Russian = CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>Например «512 байт», «1,5 МБ», «12 ГБ».</summary>
    public static string FormatSize(long bytes)
    {
        double value = bytes;
        var unit = 0;
        while (Math.Abs(value) >= 1024 && unit < Units.Length - 1)
        {
            value /= 1024;
            unit++;
        }

        // Below 10 units one decimal is worth showing, above it only clutters.
        return unit == 0
            ? $"{bytes} {Units[0]}"
            : $"{value.ToString(Math.Abs(value) < 10 ? "0.#" : "0", Russian)} {Units[unit]}";
    }

    /// <summary>Две старшие единицы: «1 дн 5 ч», «2 ч 10 мин», «3 мин 5 с», «40 с».</summary>
    public static string FormatDuration(TimeSpan duration)
    {
        if (duration < TimeSpan.Zero)
            duration = duration.Negate();
        if (duration.TotalDays >= 1)
            return $"{(int)duration.TotalDays} дн {duration.Hours} ч";
        if (duration.TotalHours >= 1)
            return $"{(int)duration.TotalHours} ч {duration.Minutes} мин";
        if (duration.TotalMinutes >= 1)
            return $"{(int)duration.TotalMinutes} мин {duration.Seconds} с";
        return $"{(int)duration.TotalSeconds} с";
    }
}
