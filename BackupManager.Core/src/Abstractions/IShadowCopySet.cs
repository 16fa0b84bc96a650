namespace BackupManager.Core.Abstractions;

/// <summary>Снимки томов источников; освобождение удаляет снимки.</summary>
public interface IShadowCopySet : IAsyncDisposable
{
    IReadOnlyList<ShadowCopySkip> Unsupported { get; }

    IReadOnlyList<string> Volumes { get; }

    /// <summary>Путь внутри снимка; null — путь не на снятом томе.</summary>
    string? Map(string originalPath);

    /// <summary>Исходный путь по пути внутри снимка; null — путь не из снимка.</summary>
    string? ToOriginal(string snapshotPath);
}
