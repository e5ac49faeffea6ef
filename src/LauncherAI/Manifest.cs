/*
 * Data shape of the server manifest: the newest version, the single-step patches between versions,
 * and an optional full package with an optional hash.
 */
namespace LauncherAI;

public sealed class Manifest
{
    public string LatestVersion { get; set; } = "1.0.0";
    public List<PatchInfo> Patches { get; set; } = new();
    public string? FullPackageUrl { get; set; }
    public string? FullPackageSha256 { get; set; }
}

public sealed class PatchInfo
{
    public string FromVersion { get; set; } = "";
    public string ToVersion { get; set; } = "";
    public string Url { get; set; } = "";
    public string? Sha256 { get; set; }
}
