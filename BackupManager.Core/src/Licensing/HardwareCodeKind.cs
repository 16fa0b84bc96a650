namespace BackupManager.Core.Licensing;

/// <summary>Из чего собран код компьютера.</summary>
public enum HardwareCodeKind
{
    /// <summary>Из номеров оборудования: переустановка Windows его не меняет.</summary>
    Hardware,
    /// <summary>Случайный номер установки: настоящих номеров оборудования меньше двух.</summary>
    Installation
}
