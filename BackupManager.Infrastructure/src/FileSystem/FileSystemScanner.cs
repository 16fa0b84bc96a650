/*
 * Walks each backup source on the local disk depth-first and lazily yields one ScannedFile per
 * file that passes the filters, each with its full disk path and a slash-joined archive path.
 * ScanAsync runs the sources in order, and ScanSourceAsync handles a single-file source, a missing
 * source or a folder tree. TryEnumerate lists one folder, TryDescribeFile applies the name and
 * size filters, and IsDirectoryExcluded prunes folders. Every problem is appended to the caller's
 * issues collection and that item is skipped, so one bad path never ends the walk; only
 * cancellation stops it.
 */
using System.Runtime.CompilerServices;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Model;
using BackupManager.Core.Naming;
using Microsoft.Extensions.Logging;

namespace BackupManager.Infrastructure.FileSystem;

/// <summary>
/// Рекурсивный обход источников локального диска с проверкой фильтров и доступом к путям через префикс <c>\\?\</c>.
/// </summary>
public sealed class FileSystemScanner : IFileScanner
{
    /// <summary>
    /// Used only for missing sources and folders denied to the process; every other problem goes
    /// only into the issues collection.
    /// </summary>
    private readonly ILogger<FileSystemScanner> _logger;

    /// <summary>
    /// Конструирует сканер файловой системы с журналированием предупреждений обхода.
    /// </summary>
    public FileSystemScanner(ILogger<FileSystemScanner> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Лениво перечисляет файлы по всем источникам в порядке расположения источников. Отказы
    /// попадают в <paramref name="issues"/>; отмена направляется параметром
    /// <paramref name="cancellationToken"/>.
    /// </summary>
    /// <param name="sources">Проверенные источники обхода.</param>
    /// <param name="filters">Проверенные правила фильтрации и порогов.</param>
    /// <param name="issues">Коллекция, в которую попадают недочёты обхода.</param>
    /// <param name="cancellationToken">Маркер остановки.</param>
    /// <returns>Лениво перечисляемый поток найденных файлов.</returns>
    public async IAsyncEnumerable<ScannedFile> ScanAsync(
        IReadOnlyList<BackupSource> sources,
        FilterRules filters,
        ICollection<ScanIssue> issues,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Each source is fully drained before the next starts, and cancellation is checked between
        // sources as well as inside each walk.
        foreach (BackupSource source in sources)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await foreach (ScannedFile file in ScanSourceAsync(source, filters, issues, cancellationToken))
            {
                yield return file;
            }
        }
    }

    private async IAsyncEnumerable<ScannedFile> ScanSourceAsync(
        BackupSource source,
        FilterRules filters,
        ICollection<ScanIssue> issues,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // A relative source path is resolved against the process's current directory.
        string fullSourcePath = Path.GetFullPath(source.Path);

        // A source that names a file yields at most that one file, archived as ArchiveRoot plus
        // its file name; the include, exclude and size filters still apply to it.
        if (File.Exists(fullSourcePath))
        {
            ScannedFile? single = TryDescribeFile(
                fullSourcePath,
                PathUtilities.ToArchivePath(source.ArchiveRoot + "/" + Path.GetFileName(fullSourcePath)),
                filters,
                issues);
            if (single is not null)
            {
                yield return single;
            }

            yield break;
        }

        // Reached only when the path is neither a file nor a folder, so one SourceMissing issue is
        // recorded and the source produces nothing.
        if (!Directory.Exists(fullSourcePath))
        {
            issues.Add(new ScanIssue(
                PathUtilities.ToDisplayPath(fullSourcePath),
                ScanIssueKind.SourceMissing,
                "Источник не найден: путь не существует или недоступен."));
            _logger.LogWarning("Источник {Path} не найден, он пропущен", PathUtilities.ToDisplayPath(fullSourcePath));
            yield break;
        }

        // A stack makes the walk depth-first: a folder's files are yielded as they are listed, and
        // its subfolders are walked afterwards, in reverse of the order they were pushed.
        var pending = new Stack<(string Path, string ArchiveRoot)>();
        pending.Push((fullSourcePath, source.ArchiveRoot));
        // Folders already taken into the walk, a followed link by the folder it leads to; a link to
        // one of them, such as one of its own ancestors, is not walked again.
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { Path.TrimEndingDirectorySeparator(fullSourcePath) };

        while (pending.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            (string currentPath, string currentArchiveRoot) = pending.Pop();

            // A folder that cannot be listed has already been reported by TryEnumerate and is
            // skipped along with everything below it.
            IEnumerable<string>? entries = TryEnumerate(currentPath, issues);
            if (entries is null)
            {
                continue;
            }

            foreach (string entryPath in entries)
            {
                cancellationToken.ThrowIfCancellationRequested();

                FileAttributes attributes;
                try
                {
                    // If the attributes cannot be read, the entry's type is unknown, so it is
                    // reported as AccessDenied or IoError and skipped.
                    attributes = File.GetAttributes(PathUtilities.ToExtendedPath(entryPath));
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
                {
                    issues.Add(new ScanIssue(
                        PathUtilities.ToDisplayPath(entryPath),
                        ex is UnauthorizedAccessException ? ScanIssueKind.AccessDenied : ScanIssueKind.IoError,
                        "Не удалось прочитать атрибуты: " + ex.GetType().Name + ": " + ex.Message));
                    continue;
                }

                // Junctions are reparse points too, so they are skipped along with symlinks. When
                // FollowSymlinks is set, a linked directory is pushed like any other unless the
                // folder it leads to was already walked.
                bool isReparsePoint = (attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint;
                if (isReparsePoint && !filters.FollowSymlinks)
                {
                    issues.Add(new ScanIssue(
                        PathUtilities.ToDisplayPath(entryPath),
                        ScanIssueKind.SymlinkSkipped,
                        "Символическая ссылка или junction пропущена: следование за ссылками отключено."));
                    continue;
                }

                string entryName = Path.GetFileName(entryPath);

                if ((attributes & FileAttributes.Directory) == FileAttributes.Directory)
                {
                    // For a non-recursive source every subfolder is dropped here, so only files
                    // directly in the source folder are yielded.
                    if (!source.Recursive || IsDirectoryExcluded(entryPath, entryName, filters))
                    {
                        continue;
                    }

                    // A link is keyed by the folder it finally leads to; if the target cannot be
                    // resolved, the link's own path is used.
                    var folder = isReparsePoint ? Directory.ResolveLinkTarget(entryPath, returnFinalTarget: true)?.FullName ?? entryPath : entryPath;
                    // A plain folder is pushed even if it is already in the set; adding it only
                    // records it so that a later link to it is skipped.
                    if (!visited.Add(PathUtilities.ToDisplayPath(Path.TrimEndingDirectorySeparator(folder))) && isReparsePoint)
                    {
                        continue;
                    }

                    // The archive root grows by one segment per level: with root "docs", folder
                    // "a" and file "x.txt", the file's archive path is built from "docs/a/x.txt".
                    pending.Push((entryPath, currentArchiveRoot + "/" + entryName));
                    continue;
                }

                ScannedFile? file = TryDescribeFile(
                    entryPath,
                    PathUtilities.ToArchivePath(currentArchiveRoot + "/" + entryName),
                    filters,
                    issues);
                if (file is not null)
                {
                    yield return file;
                }
            }

            // Gives the async enumerator a real await point once per folder, so a long walk does
            // not run synchronously inside the consumer's loop.
            await Task.Yield();
        }
    }

    private IEnumerable<string>? TryEnumerate(string directory, ICollection<ScanIssue> issues)
    {
        try
        {
            // IgnoreInaccessible is false so that denied entries throw and can be reported.
            // AttributesToSkip set to None stops the default skipping of hidden and system
            // entries.
            var options = new EnumerationOptions
            {
                RecurseSubdirectories = false,
                IgnoreInaccessible = false,
                AttributesToSkip = FileAttributes.None,
                ReturnSpecialDirectories = false,
            };

            // The listing is materialized inside the try, because lazy enumeration would raise its
            // errors later in the caller's foreach, where nothing catches them.
            return [.. Directory.EnumerateFileSystemEntries(PathUtilities.ToExtendedPath(directory), "*", options)];
        }
        catch (UnauthorizedAccessException ex)
        {
            issues.Add(new ScanIssue(
                PathUtilities.ToDisplayPath(directory),
                ScanIssueKind.AccessDenied,
                "Нет доступа к каталогу: " + ex.Message));
            _logger.LogWarning("Нет доступа к каталогу {Path}: {Message}", PathUtilities.ToDisplayPath(directory), ex.Message);
            return null;
        }
        catch (PathTooLongException ex)
        {
            issues.Add(new ScanIssue(
                PathUtilities.ToDisplayPath(directory),
                ScanIssueKind.PathTooLong,
                "Слишком длинный путь: " + ex.Message));
            return null;
        }
        catch (DirectoryNotFoundException ex)
        {
            issues.Add(new ScanIssue(
                PathUtilities.ToDisplayPath(directory),
                ScanIssueKind.IoError,
                "Каталог исчез во время обхода: " + ex.Message));
            return null;
        }
        catch (IOException ex)
        {
            issues.Add(new ScanIssue(
                PathUtilities.ToDisplayPath(directory),
                ScanIssueKind.IoError,
                "Ошибка ввода-вывода при обходе каталога: " + ex.GetType().Name + ": " + ex.Message));
            return null;
        }
    }

    private ScannedFile? TryDescribeFile(
        string fullPath,
        string archivePath,
        FilterRules filters,
        ICollection<ScanIssue> issues)
    {
        string fileName = Path.GetFileName(fullPath);

        // Only the file name is matched, not the path. An empty include list admits every name,
        // and exclusion is checked second, so a name matching both lists is dropped.
        if (filters.IncludePatterns.Count > 0 && !WildcardMatcher.MatchesAny(fileName, filters.IncludePatterns))
        {
            return null;
        }

        if (filters.ExcludePatterns.Count > 0 && WildcardMatcher.MatchesAny(fileName, filters.ExcludePatterns))
        {
            return null;
        }

        try
        {
            var info = new FileInfo(PathUtilities.ToExtendedPath(fullPath));

            // A null limit means no limit, and the comparison is strict: with a limit of 100, a
            // 100-byte file is kept and a 101-byte file is reported as FileTooLarge.
            if (filters.MaxFileSizeBytes is { } maxSize && info.Length > maxSize)
            {
                issues.Add(new ScanIssue(
                    PathUtilities.ToDisplayPath(fullPath),
                    ScanIssueKind.FileTooLarge,
                    $"Файл пропущен: размер {info.Length} байт превышает ограничение {maxSize} байт."));
                return null;
            }

            // The UTC write time is wrapped with a zero offset so the value carries no local time
            // zone.
            return new ScannedFile
            {
                FullPath = fullPath,
                ArchivePath = archivePath,
                SizeBytes = info.Length,
                LastWriteTimeUtc = new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero),
            };
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            issues.Add(new ScanIssue(
                PathUtilities.ToDisplayPath(fullPath),
                ex is UnauthorizedAccessException ? ScanIssueKind.AccessDenied : ScanIssueKind.IoError,
                "Не удалось прочитать сведения о файле: " + ex.GetType().Name + ": " + ex.Message));
            return null;
        }
    }

    private static bool IsDirectoryExcluded(string fullPath, string name, FilterRules filters)
    {
        // Folder names match case-insensitively against the last path segment, so an excluded name
        // prunes that folder at any depth.
        for (int i = 0; i < filters.ExcludeDirectoryNames.Count; i++)
        {
            if (string.Equals(name, filters.ExcludeDirectoryNames[i], StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        for (int i = 0; i < filters.ExcludeDirectoryPaths.Count; i++)
        {
            string excluded = filters.ExcludeDirectoryPaths[i];
            if (string.IsNullOrWhiteSpace(excluded))
            {
                continue;
            }

            // Only the exact folder matches. Its contents drop out because it is never pushed, and
            // the source root itself is never tested here. A blank excluded path is skipped before
            // this point, and a relative one is resolved against the current directory.
            if (string.Equals(
                    Path.TrimEndingDirectorySeparator(Path.GetFullPath(excluded)),
                    Path.TrimEndingDirectorySeparator(PathUtilities.ToDisplayPath(fullPath)),
                    StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
