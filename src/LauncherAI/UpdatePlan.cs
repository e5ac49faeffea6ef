/*
 * Result of comparing the local and remote versions: whether to update, whether to use the full
 * package, the target version and the ordered downloads to apply.
 */
namespace LauncherAI;

public sealed class UpdatePlan
{
    public bool NeedsUpdate { get; init; }
    public bool UseFullPackage { get; init; }
    public string TargetVersion { get; init; } = "";
    public List<UpdateItem> Items { get; init; } = new();
}

public sealed class UpdateItem
{
    public string Url { get; init; } = "";
    public string? Sha256 { get; init; }
    public string ToVersion { get; init; } = "";
    public bool IsFull { get; init; }
}
