/*
 * Holds the launcher settings read from launcher.json: where the manifest lives on the server, the
 * client folder and executable under the launcher directory, whether to update on start, and the
 * four navigation link targets.
 */
namespace LauncherAI;

public sealed class LauncherConfig
{
    public string ServerBaseUrl { get; set; } = "https://game-launcher.example/client";
    public string ManifestName { get; set; } = "manifest.json";
    public string ClientFolder { get; set; } = "client";
    public string GameExe { get; set; } = "client.exe";
    public bool AutoUpdateOnStart { get; set; } = true;
    public string LinkHome { get; set; } = "https://game-launcher.example";
    public string LinkSite { get; set; } = "https://game-launcher.example";
    public string LinkPatchNotes { get; set; } = "https://game-launcher.example";
    public string LinkDiscord { get; set; } = "https://discord.gg/";
}
