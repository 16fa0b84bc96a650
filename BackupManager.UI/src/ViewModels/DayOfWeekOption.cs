/*
 * Wraps one weekday as a selectable item with a short Russian title, and raises change
 * notification when its selection flag is toggled.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BackupManager.UI.ViewModels;

public sealed partial class DayOfWeekOption : ObservableObject
{
    public DayOfWeekOption(DayOfWeek day, bool isSelected)
    {
        Day = day;
        _isSelected = isSelected;
    }

    public DayOfWeek Day { get; }

    /// <summary>
    /// All seven days are mapped, so the enum name appears only for a value outside the defined
    /// days.
    /// </summary>
    public string Title => Day switch
    {
        DayOfWeek.Monday => "Пн",
        DayOfWeek.Tuesday => "Вт",
        DayOfWeek.Wednesday => "Ср",
        DayOfWeek.Thursday => "Чт",
        DayOfWeek.Friday => "Пт",
        DayOfWeek.Saturday => "Сб",
        DayOfWeek.Sunday => "Вс",
        _ => Day.ToString(),
    };

    [ObservableProperty]
    private bool _isSelected;
}
