using BackupManager.Service;
using Microsoft.Extensions.Hosting;

// Служба резервного копирования: на Windows — служба «BackupManager», в остальных системах — консольная программа.
using var host = ServiceHost.Build(args);
await host.RunAsync();
