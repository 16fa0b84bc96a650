/*
 * Pairs an enum value with a display title, which ToString returns.
 */
using System;

namespace BackupManager.UI.ViewModels;

public sealed record EnumOption<T>(T Value, string Title)
    where T : struct, Enum
{
    public override string ToString() => Title;
}
