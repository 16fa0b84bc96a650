/*
 * Pairs a storage index with its display title; ToString returns the title.
 */
using System;

namespace BackupManager.UI.ViewModels
{
    public sealed record StorageOption(int Index, string Title) { public override string ToString() => Title; }
}
