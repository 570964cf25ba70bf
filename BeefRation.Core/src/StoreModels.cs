namespace BeefRation.Core;

/// <summary>
/// One entry of the shipped base library; SyncBaseLibrary matches stored base rows to it by
/// ItemNo.
/// </summary>
public sealed class BaseIngredient
{
    public long ItemNo { get; init; }
    public required IngredientProfile Profile { get; init; }
}

public sealed class BackupSummary
{
    public string Phone { get; init; } = "";
    public int Farms { get; init; }
    public int Formulas { get; init; }
}

public sealed record BackupMix(long Id, string Name, double BatchKg, string Notes, string UpdatedAt, long? FarmId);

public sealed class IngredientImportResult
{
    public int Added { get; set; }
    public int Updated { get; set; }
    public List<string> Errors { get; } = [];
}
