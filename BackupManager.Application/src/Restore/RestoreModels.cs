using BackupManager.Core.Model;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace BackupManager.Application.Restore;

/// <summary>Parily pri obnove.</summary>
public sealed record RestoreOptions
{
    /// <summary>Ověří SHA-256 archivu před extrakcí.</summary>
    public bool VerifyArchive { get; init; } = true;
    /// <summary>Povoluje přepsat existující soubory.</summary>
    public bool Overwrite { get; init; }
    /// <summary>Použije \"_restored\" prefix u existujících souborů (výchozí chování při Overwrite=false).</summary>
    public bool KeepBoth { get; init; }
    /// <summary>Nastaví čas poslední změny podle archivu.</summary>
    public bool PreserveTimestamps { get; init; } = true;
    /// <summary>Po obnově zopakuje kontrolu SHA-256 obnovených souborů.</summary>
    public bool VerifyChecksum { get; init; } = true;
    /// <summary>
    /// Plná verifikace obnoveného obsahu: u SQL dump datasetů navíc
    /// atomicky importuje do izolované kopie cílové databáze a zkontroluje tabulky+řádky
    /// (důkaz obnovitelnosti), bez dotyku živé databáze. Vyžaduje ToolRegistry (ctor injection).
    /// </summary>
    public bool FullVerification { get; init; }
    /// <summary>Výchozí bezpečná konfigurace.</summary>
    public static readonly RestoreOptions Default = new();
}

/// <summary>Žádost o obnovu manifest-driven (plná, selektivní, PIT, remote).</summary>
public sealed record RestoreRequest
{
    /// <summary>Počáteční identifikátor (původní API).</summary>
    public Guid RestoreId { get; init; } = Guid.NewGuid();
    /// <summary>Cíl, ze kterého se archiv čte (SMB/FTP/S3/Local).</summary>
    public StorageTarget Storage { get; init; } = null!;
    /// <summary>Cesta/objekt archivu u cíle (relativní/absolutní podle protokolu).</summary>
    public string RemoteArchivePath { get; init; } = string.Empty;
    /// <summary>Lokální archiv (testy/enginy); zkrátí stahování.</summary>
    public string? LocalArchivePath { get; init; }
    /// <summary>
    /// Řetězce bundle archivů v chronologickém pořadí (incremental/differential manifest
    /// v /chains/). Pokud je vyplněno, engine je strategicky složí (union-fold) do plného
    /// obrazu před extrakcí — Overwrite a PreserveTimestamps dál zůstávají.
    /// </summary>
    public IReadOnlyList<string> ChainArchivePaths { get; init; } = Array.Empty<string>();
    /// <summary>Cílová složka na nového/živém stroji.</summary>
    public required string DestinationPath { get; init; }
    /// <summary>Parily obnovy.</summary>
    public RestoreOptions Options { get; init; } = RestoreOptions.Default;
    /// <summary>Volitelný očekávaný SHA-256 celého archivu (manifest + ověření).</summary>
    public string? ExpectedSha256 { get; init; }
    /// <summary>Volitelné heslo archivu (AES-256, pokud je archiv šifrován).</summary>
    [JsonIgnore]
    public string? ArchivePassword { get; init; }
    /// <summary>Volitelný cron job identifikátor pro logování.</summary>
    public Guid? JobId { get; init; }
    /// <summary>
    /// Volitelný request obnovy konkrétní SQL databáze z archivu (manifest Datasets).
    /// Pokud je vyplněn, RestoreEngine provede export instance do <see cref="DestinationPath"/>,
    /// s případnou prefix/suffix transformací jmen a omezením na cílovou databázi.
    /// </summary>
    public DatabaseRestoreRequest? Databases { get; init; }
}

/// <summary>Žádost o obnovu konkrétní SQL databáze z dump archivu (PG dump owners první).</summary>
/// <param name="Server">Cíl databáze (Host, Port, Username, Password).</param>
/// <param name="ReplaceExisting">Pokud je true, nejdřív zastaví databázi, obnoví do nové a nahradí starou.</param>
/// <param name="NameSuffix">Suffix přidaný k záznamům v manifestu (výchozí suffix je dataset id).</param>
public sealed record DatabaseRestoreRequest(DatabaseSource Server, bool ReplaceExisting, string? NameSuffix)
{
    /// <summary>Jméno cílové databáze (pokud není, použije se jméno z archivu).</summary>
    public string? TargetName { get; init; }
}
