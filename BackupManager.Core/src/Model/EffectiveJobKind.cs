namespace BackupManager.Core.Model;

/// <summary>Что фактически содержит задание (для заданий прежней версии без вида).</summary>
public enum EffectiveJobKind
{
    Files,
    Databases,
    OneC,
    Mixed
}
