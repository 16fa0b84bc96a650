namespace BackupManager.Core.Licensing;

/// <summary>Разрешение центра отчётов на этот компьютер, как оно сохранено в состоянии лицензии.</summary>
public sealed record MachineGrant;
