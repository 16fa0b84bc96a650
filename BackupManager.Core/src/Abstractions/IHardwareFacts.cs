namespace BackupManager.Core.Abstractions;

/// <summary>Номера оборудования для кода компьютера.</summary>
public interface IHardwareFacts
{
    HardwareReading Read();
}
