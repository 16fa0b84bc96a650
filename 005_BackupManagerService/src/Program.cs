using BackupManager.Service;

// Служба резервного копирования: на Windows — служба «BackupManager», в остальных системах — консольная программа.
using var host = ServiceHost.Build(args);
await host.RunAsync();
