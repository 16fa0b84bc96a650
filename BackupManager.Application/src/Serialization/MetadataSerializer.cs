using System.Text.Json;
using BackupManager.Core.Model;

namespace BackupManager.Application.Serialization;

/// <summary>Метаданные копии (<c>backup.json</c> в архиве и файл рядом с архивом на хранилище).</summary>
public static class MetadataSerializer
{
    public static string Serialize(BackupMetadata metadata) => BackupJson.Serialize(metadata);

    /// <summary><c>null</c>, если содержимое не разбирается как метаданные.</summary>
    public static BackupMetadata? TryDeserialize(string json)
    {
        try
        {
            return BackupJson.Deserialize<BackupMetadata>(json);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or ArgumentException)
        {
            return null;
        }
    }
}
