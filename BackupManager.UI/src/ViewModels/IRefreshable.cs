namespace BackupManager.UI.ViewModels;

/// <summary>Раздел, который главное окно обновляет при каждом опросе службы.</summary>
public interface IRefreshable
{
    Task RefreshAsync();
}
