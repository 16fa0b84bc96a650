/*
 * Restricts an enabled TextBox to "HH:mm" time entry. Preview text, key and paste handlers keep
 * most non-digit input out. TextChanged rebuilds the text from at most four digits, inserts the
 * colon and keeps the caret after the same digit. LostFocus pads and clamps a partial entry to a
 * valid time. A private Suppress flag stops the handlers' own Text writes from re-entering the
 * formatter.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BackupManager.UI.Behaviors;

/// <summary>
/// Attached behavior that turns a TextBox into an "HH:mm" time entry: only digits
/// are accepted, a colon is inserted after the hours while typing, and on losing
/// focus the value is completed and clamped to a valid time.
/// </summary>
public static class TimeMask
{
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(TimeMask),
            new PropertyMetadata(false, OnEnabledChanged));

    private static readonly DependencyProperty SuppressProperty =
        DependencyProperty.RegisterAttached("Suppress", typeof(bool), typeof(TimeMask),
            new PropertyMetadata(false));

    public static void SetEnabled(DependencyObject element, bool value) => element.SetValue(EnabledProperty, value);

    public static bool GetEnabled(DependencyObject element) => (bool)element.GetValue(EnabledProperty);

    private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBox box) return;

        // Handlers are always removed first, so setting true twice never double-subscribes and
        // setting false leaves none attached.
        box.PreviewTextInput -= OnPreviewTextInput;
        box.PreviewKeyDown -= OnPreviewKeyDown;
        box.TextChanged -= OnTextChanged;
        box.LostFocus -= OnLostFocus;
        DataObject.RemovePastingHandler(box, OnPaste);

        if (!(bool)e.NewValue) return;

        // Five characters fit two hour digits, the colon and two minute digits.
        box.MaxLength = 5;
        box.PreviewTextInput += OnPreviewTextInput;
        box.PreviewKeyDown += OnPreviewKeyDown;
        box.TextChanged += OnTextChanged;
        box.LostFocus += OnLostFocus;
        DataObject.AddPastingHandler(box, OnPaste);
    }

    private static void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Input containing any non-digit is rejected, including a typed colon; the colon only ever
        // comes from Format.
        e.Handled = !e.Text.All(char.IsDigit);
    }

    private static void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Space) e.Handled = true;
    }

    private static void OnPaste(object sender, DataObjectPastingEventArgs e)
    {
        // Non-text data is refused. Text is allowed if it contains at least one digit, and its
        // other characters are stripped by the TextChanged reformat.
        if (!e.SourceDataObject.GetDataPresent(DataFormats.UnicodeText, true))
        {
            e.CancelCommand();
            return;
        }

        var text = e.SourceDataObject.GetData(DataFormats.UnicodeText) as string ?? string.Empty;
        if (!text.Any(char.IsDigit)) e.CancelCommand();
    }

    private static void OnTextChanged(object sender, TextChangedEventArgs e)
    {
        var box = (TextBox)sender;
        // Setting Text below raises TextChanged again, and this flag ends that recursion.
        if ((bool)box.GetValue(SuppressProperty)) return;

        int caret = Math.Clamp(box.CaretIndex, 0, box.Text.Length);
        // The caret is tracked by digit count rather than character index because inserting the
        // colon shifts positions. For example, typing "123" with the caret at 3 becomes "12:3"
        // with the caret at 4.
        int digitsBeforeCaret = box.Text.Substring(0, caret).Count(char.IsDigit);
        string formatted = Format(box.Text);
        // Leaving already-formatted text untouched avoids moving the caret on every keystroke.
        if (string.Equals(formatted, box.Text, StringComparison.Ordinal)) return;

        box.SetValue(SuppressProperty, true);
        try
        {
            box.Text = formatted;
            box.CaretIndex = CaretAfterDigits(formatted, digitsBeforeCaret);
        }
        finally
        {
            box.SetValue(SuppressProperty, false);
        }
    }

    private static void OnLostFocus(object sender, RoutedEventArgs e)
    {
        var box = (TextBox)sender;
        string digits = Digits(box.Text);
        // Empty input is left empty rather than being turned into "00:00".
        if (digits.Length is 0 or 5) return;

        // For example, "9" becomes "09:00", and "123" becomes hours 12 with minutes "3" padded to
        // "30", giving "12:30". "7999" clamps to "23:59".
        int hours = digits.Length >= 2 ? int.Parse(digits.Substring(0, 2)) : int.Parse(digits);
        int minutes = digits.Length <= 2 ? 0 : int.Parse(digits.Substring(2).PadRight(2, '0'));
        string text = $"{Math.Clamp(hours, 0, 23):00}:{Math.Clamp(minutes, 0, 59):00}";
        if (string.Equals(text, box.Text, StringComparison.Ordinal)) return;

        box.SetValue(SuppressProperty, true);
        try
        {
            box.Text = text;
            box.CaretIndex = text.Length;
        }
        finally
        {
            box.SetValue(SuppressProperty, false);
        }
    }

    private static string Format(string text)
    {
        string digits = Digits(text);
        // The colon appears only once a third digit exists: "12" stays "12", while "1234" becomes
        // "12:34".
        return digits.Length > 2 ? digits.Substring(0, 2) + ":" + digits.Substring(2) : digits;
    }

    /// <summary>
    /// Digits past the fourth are dropped, so a pasted "123456" keeps "1234".
    /// </summary>
    private static string Digits(string text) => new string(text.Where(char.IsDigit).Take(4).ToArray());

    private static int CaretAfterDigits(string text, int digitCount)
    {
        // With no digits before the caret, it goes to the start.
        if (digitCount <= 0) return 0;

        int seen = 0;
        for (int i = 0; i < text.Length; i++)
        {
            if (char.IsDigit(text[i])) seen++;
            if (seen == digitCount) return i + 1;
        }
        // If there are fewer digits than requested, the caret goes to the end.
        return text.Length;
    }
}
