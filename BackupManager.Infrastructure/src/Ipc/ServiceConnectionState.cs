namespace BackupManager.Infrastructure.Ipc;

/// <summary>Состояние связи окна со службой.</summary>
public enum ServiceConnectionState
{
    /// <summary>Идёт подключение к каналу службы.</summary>
    Connecting,

    /// <summary>Канал открыт, вызовы доходят до службы.</summary>
    Connected,

    /// <summary>Служба не запущена, канал чужой или связь потеряна; причина — в UnavailableReason.</summary>
    Unavailable,

    /// <summary>Действие требует прав администратора.</summary>
    RequiresElevation
}
