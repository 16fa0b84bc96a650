namespace BackupManager.Core;

/// <summary>Адреса сайта DralaRex: покупка, пробный ключ, манифест обновлений.</summary>
public static class DralaRexSite
{
    private const string Site = "https://backupper.example";

    /// <summary>Имя продукта в запросах к сайту и сервису лицензий.</summary>
    public static string ProductKey(SiteProduct product) => product.ToString().ToLowerInvariant();

    /// <summary>Страница покупки; с кодом компьютера, если он известен.</summary>
    public static string BuyFor(string? machineCode, SiteProduct product)
        => $"{Site}/buy?product={ProductKey(product)}" + CodeParameter(machineCode);

    /// <summary>
    /// Ссылка подтверждения пробного ключа, если она ведёт на сайт по https; иначе — страница пробного
    /// ключа сайта: чужой адрес из ответа в браузер не открывается.
    /// </summary>
    public static string SafeTrialUrl(string? confirmUrl, string? machineCode, SiteProduct product)
    {
        var site = new Uri(Site);
        return Uri.TryCreate(confirmUrl, UriKind.Absolute, out var url) && url.Scheme == Uri.UriSchemeHttps
            && string.Equals(url.Host, site.Host, StringComparison.OrdinalIgnoreCase)
            ? url.AbsoluteUri
            : $"{Site}/trial?product={ProductKey(product)}" + CodeParameter(machineCode);
    }

    /// <summary>Адрес подписанного манифеста обновлений продукта.</summary>
    public static string UpdateManifestFor(SiteProduct product) => $"{Site}/updates/{ProductKey(product)}.json";

    private static string CodeParameter(string? machineCode)
        => string.IsNullOrWhiteSpace(machineCode) ? string.Empty : "&code=" + Uri.EscapeDataString(machineCode.Trim());
}
