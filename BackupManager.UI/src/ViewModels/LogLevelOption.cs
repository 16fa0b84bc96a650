namespace BackupManager.UI.ViewModels;

/// <summary>Уровень журнала службы для списка: значение Serilog и понятная подпись.</summary>
public sealed record LogLevelOption(string Value, string Title)
{
    public override string ToString() => Title;
}
