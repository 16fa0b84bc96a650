namespace BackupManager.Core;

/// <summary>Продукт на сайте DralaRex: ключи, покупка и обновления.</summary>
public enum SiteProduct
{
    Dralarex
}
