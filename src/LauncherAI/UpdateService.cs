/*
 * Does the file, network and archive work behind the launcher: reading or creating launcher.json,
 * fetching the manifest, reading and writing the local version file, and choosing and applying an
 * update plan. BuildPlan turns the manifest and the local version into one of three results: no
 * update, an ordered patch chain or a single full package. ApplyPlanAsync then downloads each item
 * to a temporary file and checks its hash when one is given. It next unpacks the item into the
 * client folder and records its target version. The settings and the manifest are read with the
 * same case-insensitive JSON options.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace LauncherAI;

public sealed class UpdateService
{
    /// <summary>
    /// Used for the manifest request; package downloads create their own client.
    /// </summary>
    private readonly HttpClient _httpClient = new();
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// A missing launcher.json is created with indented default values, and those defaults are
    /// returned. A file that deserializes to null also yields defaults, and properties absent from
    /// the file keep their initializer values.
    /// </summary>
    public async Task<LauncherConfig> LoadConfigAsync(string basePath)
    {
        var configPath = Path.Combine(basePath, "launcher.json");
        if (!File.Exists(configPath))
        {
            var defaultConfig = new LauncherConfig();
            var json = JsonSerializer.Serialize(defaultConfig, new JsonSerializerOptions { WriteIndented = true });
            await File.WriteAllTextAsync(configPath, json).ConfigureAwait(false);
            return defaultConfig;
        }

        var content = await File.ReadAllTextAsync(configPath).ConfigureAwait(false);
        return JsonSerializer.Deserialize<LauncherConfig>(content, _jsonOptions) ?? new LauncherConfig();
    }

    /// <summary>
    /// Joins the base URL and the manifest name with CombineUrl; a non-success status throws, and
    /// the form shows that error.
    /// </summary>
    public async Task<Manifest> FetchManifestAsync(LauncherConfig config, CancellationToken token)
    {
        var manifestUrl = CombineUrl(config.ServerBaseUrl, config.ManifestName);
        using var response = await _httpClient.GetAsync(manifestUrl, token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var content = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
        return JsonSerializer.Deserialize<Manifest>(content, _jsonOptions) ?? new Manifest();
    }

    /// <summary>
    /// Returns the trimmed contents of version.txt, or an empty string when the file is absent.
    /// </summary>
    public string GetLocalVersion(string basePath, LauncherConfig config)
    {
        var versionPath = GetVersionPath(basePath, config);
        if (!File.Exists(versionPath))
        {
            return "";
        }

        return File.ReadAllText(versionPath).Trim();
    }

    public void SaveLocalVersion(string basePath, LauncherConfig config, string version)
    {
        var versionPath = GetVersionPath(basePath, config);
        Directory.CreateDirectory(Path.GetDirectoryName(versionPath) ?? basePath);
        File.WriteAllText(versionPath, version);
    }

    /// <summary>
    /// Checks in order: no local version gives a full plan, and a case-insensitive match with
    /// LatestVersion means up to date. Otherwise it tries a patch chain and falls back to the full
    /// package if no chain reaches the target. For example, local 1.0 with patches 1.0 to 1.1 and
    /// 1.1 to 1.2 and latest 1.2 yields two items.
    /// </summary>
    public UpdatePlan BuildPlan(Manifest manifest, string localVersion)
    {
        if (string.IsNullOrWhiteSpace(localVersion))
        {
            return BuildFullPlan(manifest);
        }

        if (string.Equals(localVersion, manifest.LatestVersion, StringComparison.OrdinalIgnoreCase))
        {
            return new UpdatePlan
            {
                NeedsUpdate = false,
                TargetVersion = manifest.LatestVersion
            };
        }

        var chain = BuildPatchChain(manifest.Patches, localVersion, manifest.LatestVersion);
        if (chain.Count == 0)
        {
            return BuildFullPlan(manifest);
        }

        return new UpdatePlan
        {
            NeedsUpdate = true,
            UseFullPackage = false,
            TargetVersion = manifest.LatestVersion,
            Items = chain
        };
    }

    public async Task ApplyPlanAsync(
        string basePath,
        LauncherConfig config,
        UpdatePlan plan,
        IProgress<double> progress,
        CancellationToken token)
    {
        if (!plan.NeedsUpdate)
        {
            return;
        }

        var clientPath = Path.Combine(basePath, config.ClientFolder);
        Directory.CreateDirectory(clientPath);

        var totalItems = plan.Items.Count;
        var itemIndex = 0;
        // Items are applied in order, and the version file is rewritten after each one. If a later
        // item fails, version.txt already names the last applied version, and the next BuildPlan
        // starts from there.
        foreach (var item in plan.Items)
        {
            var tempFile = Path.GetTempFileName();
            try
            {
                await DownloadFileAsync(item.Url, tempFile, percent =>
                {
                    // Maps the per-file percent onto the whole plan: with 3 items, the second item
                    // (index 1) at 50 percent reports (1 + 0.5) / 3 * 100 = 50.
                    var overall = ((itemIndex + (percent / 100.0)) / totalItems) * 100.0;
                    progress.Report(overall);
                }, token).ConfigureAwait(false);

                // The hash check is skipped when the item has no hash; a mismatch throws before
                // anything is extracted.
                if (!string.IsNullOrWhiteSpace(item.Sha256))
                {
                    VerifySha256(tempFile, item.Sha256);
                }

                ExtractZip(tempFile, clientPath);
                SaveLocalVersion(basePath, config, item.ToVersion);
            }
            finally
            {
                // The temporary file is removed whether the item succeeded, failed or was
                // cancelled.
                if (File.Exists(tempFile))
                {
                    File.Delete(tempFile);
                }
            }

            itemIndex++;
        }

        // The final report pins the bar at 100 after the last item.
        progress.Report(100);
    }

    public string GetGameExePath(string basePath, LauncherConfig config)
    {
        return Path.Combine(basePath, config.ClientFolder, config.GameExe);
    }

    /// <summary>
    /// Without a full package URL it reports that no update is needed, even when it was called
    /// because no local version exists or no patch chain was found.
    /// </summary>
    private UpdatePlan BuildFullPlan(Manifest manifest)
    {
        if (string.IsNullOrWhiteSpace(manifest.FullPackageUrl))
        {
            return new UpdatePlan
            {
                NeedsUpdate = false,
                TargetVersion = manifest.LatestVersion
            };
        }

        return new UpdatePlan
        {
            NeedsUpdate = true,
            UseFullPackage = true,
            TargetVersion = manifest.LatestVersion,
            Items = new List<UpdateItem>
            {
                new()
                {
                    Url = manifest.FullPackageUrl,
                    Sha256 = manifest.FullPackageSha256,
                    ToVersion = manifest.LatestVersion,
                    IsFull = true
                }
            }
        };
    }

    /// <summary>
    /// Follows patches from fromVersion, each time taking the first patch whose FromVersion matches
    /// the current version case-insensitively, until it reaches the target. A gap returns an empty
    /// list, which BuildPlan treats as no usable chain.
    /// </summary>
    private static List<UpdateItem> BuildPatchChain(List<PatchInfo> patches, string fromVersion, string targetVersion)
    {
        var chain = new List<UpdateItem>();
        var current = fromVersion;

        while (!string.Equals(current, targetVersion, StringComparison.OrdinalIgnoreCase))
        {
            var patch = patches.FirstOrDefault(p =>
                string.Equals(p.FromVersion, current, StringComparison.OrdinalIgnoreCase));
            if (patch is null)
            {
                return new List<UpdateItem>();
            }

            chain.Add(new UpdateItem
            {
                Url = patch.Url,
                Sha256 = patch.Sha256,
                ToVersion = patch.ToVersion,
                IsFull = false
            });

            current = patch.ToVersion;
        }

        return chain;
    }

    /// <summary>
    /// Streams the response to disk in 8 KB chunks as soon as the headers arrive, instead of
    /// buffering the whole body. It reports a percent after each chunk only when Content-Length is
    /// known and positive; for example, 16384 of 65536 bytes reports 25. Otherwise it reports a
    /// single 100 at the end.
    /// </summary>
    private static async Task DownloadFileAsync(string url, string destinationPath, Action<double> progress, CancellationToken token)
    {
        using var httpClient = new HttpClient();
        using var response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        var total = response.Content.Headers.ContentLength ?? -1L;
        var canReport = total > 0;

        using var contentStream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
        using var fileStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true);

        var buffer = new byte[8192];
        long read = 0;
        int bytes;
        while ((bytes = await contentStream.ReadAsync(buffer.AsMemory(0, buffer.Length), token).ConfigureAwait(false)) > 0)
        {
            await fileStream.WriteAsync(buffer.AsMemory(0, bytes), token).ConfigureAwait(false);
            read += bytes;
            if (canReport)
            {
                progress(read * 100.0 / total);
            }
        }

        if (!canReport)
        {
            progress(100);
        }
    }

    /// <summary>
    /// Overwrites existing files. Each entry path is resolved against the client folder and must
    /// start with that folder plus a separator. An entry that resolves outside it, such as one
    /// containing "..", makes the extraction throw, and the entries before it stay written.
    /// </summary>
    private static void ExtractZip(string zipPath, string destinationPath)
    {
        using var archive = ZipFile.OpenRead(zipPath);
        var destinationRoot = Path.GetFullPath(destinationPath);
        var rootWithSeparator = Path.EndsInDirectorySeparator(destinationRoot)
            ? destinationRoot
            : destinationRoot + Path.DirectorySeparatorChar;
        foreach (var entry in archive.Entries)
        {
            // Directory entries have an empty Name and a trailing slash; folders are created from
            // the file paths instead.
            if (string.IsNullOrWhiteSpace(entry.Name) && entry.FullName.EndsWith("/", StringComparison.Ordinal))
            {
                continue;
            }

            var fullPath = Path.GetFullPath(Path.Combine(destinationRoot, entry.FullName));
            if (!fullPath.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException($"Entrada do pacote fora da pasta do cliente: {entry.FullName}");
            }

            Directory.CreateDirectory(Path.GetDirectoryName(fullPath) ?? destinationRoot);
            entry.ExtractToFile(fullPath, true);
        }
    }

    /// <summary>
    /// Compares the file's hash as lowercase hex with the expected value after trimming and
    /// lowercasing it, so case and surrounding whitespace in the manifest do not matter.
    /// </summary>
    private static void VerifySha256(string filePath, string expected)
    {
        using var stream = File.OpenRead(filePath);
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(stream);
        var actual = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
        var normalizedExpected = expected.Trim().ToLowerInvariant();

        if (actual != normalizedExpected)
        {
            throw new InvalidDataException("SHA256 nao confere para o arquivo baixado.");
        }
    }

    private static string GetVersionPath(string basePath, LauncherConfig config)
    {
        return Path.Combine(basePath, config.ClientFolder, "version.txt");
    }

    /// <summary>
    /// Adds a slash to the base when it is missing and strips leading slashes from the path, so
    /// "base/client" with "/manifest.json" becomes "base/client/manifest.json".
    /// </summary>
    private static string CombineUrl(string baseUrl, string path)
    {
        if (!baseUrl.EndsWith("/", StringComparison.Ordinal))
        {
            baseUrl += "/";
        }

        return baseUrl + path.TrimStart('/');
    }
}
