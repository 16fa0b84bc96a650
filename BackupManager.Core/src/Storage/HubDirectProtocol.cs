namespace BackupManager.Core.Storage;

/// <summary>Соглашения приёма файлов центром отчётов напрямую.</summary>
public static class HubDirectProtocol
{
    /// <summary>
    /// Окончания имён, которые программа может записывать, переименовывать и удалять в центре:
    /// отчёты, сведения о хранилищах, запросы и состояние компьютера, временные и недокачанные файлы.
    /// Остальное (сертификат центра, списки блокировки, задания) пишет только центр.
    /// </summary>
    public static readonly IReadOnlyList<string> ClientWritableSuffixes =
    [
        ".report.json",
        ".usage.json",
        ".identity-request.json",
        ".jobs-state.json",
        ".uploading",
        ".tmp",
    ];
}
