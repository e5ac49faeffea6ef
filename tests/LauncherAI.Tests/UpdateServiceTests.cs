/*
 * Runs UpdateService against a TestServer. Each test gets a fresh temp root holding a launcher
 * folder and a server folder, writes zip packages with their SHA-256 into the server folder, and
 * then drives the steps in order: loading the config, fetching the manifest, building the plan and
 * applying it. The checks cover the default config, case-insensitive JSON, a full install versus a
 * patch chain, rejected packages, and the form's state after a failed update.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;
using Xunit;

namespace LauncherAI.Tests;

public sealed class UpdateServiceTests : IDisposable
{
    /// <summary>
    /// A GUID per instance keeps every test's files apart, since xUnit creates a new instance for
    /// each test.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "launcher-tests-" + Guid.NewGuid().ToString("N"));
    private readonly string _basePath;
    private readonly string _serverFolder;
    private readonly TestServer _server;
    private readonly UpdateService _service = new();

    public UpdateServiceTests()
    {
        _basePath = Directory.CreateDirectory(Path.Combine(_root, "launcher")).FullName;
        _serverFolder = Directory.CreateDirectory(Path.Combine(_root, "server")).FullName;
        _server = new TestServer(_serverFolder);
    }

    public void Dispose()
    {
        _server.Dispose();
        // The listener is closed before the recursive delete removes the packages, client files
        // and config the test wrote.
        Directory.Delete(_root, true);
    }

    [Fact]
    public async Task LoadConfigWritesDefaultsWhenMissing()
    {
        var config = await _service.LoadConfigAsync(_basePath);

        Assert.Equal("client", config.ClientFolder);
        var written = File.ReadAllText(Path.Combine(_basePath, "launcher.json"));
        // Exact text match: the written file must use the PascalCase property name with a space
        // after the colon.
        Assert.Contains("\"ServerBaseUrl\": \"https://game-launcher.example/client\"", written);
    }

    [Fact]
    public async Task LoadConfigReadsPropertyNamesInAnyCase()
    {
        File.WriteAllText(Path.Combine(_basePath, "launcher.json"),
            "{ \"serverbaseurl\": \"http://127.0.0.1:1/\", \"CLIENTFOLDER\": \"game\", \"autoUpdateOnStart\": false }");

        var config = await _service.LoadConfigAsync(_basePath);

        Assert.Equal("http://127.0.0.1:1/", config.ServerBaseUrl);
        Assert.Equal("game", config.ClientFolder);
        Assert.False(config.AutoUpdateOnStart);
        // GameExe is absent from the file, so its default is expected to survive a partial config.
        Assert.Equal("client.exe", config.GameExe);
    }

    [Fact]
    public async Task UpdateInstallsFullPackageWhenNoClient()
    {
        // With no client folder yet, the local version is empty and the plan should take the full
        // package.
        var progress = await UpdateAsync();

        Assert.Equal("1.1.0", ReadClientFile("version.txt"));
        Assert.Equal("realm 1.1.0", ReadClientFile("data/realm.txt"));
        var config = await _service.LoadConfigAsync(_basePath);
        Assert.True(File.Exists(_service.GetGameExePath(_basePath, config)));
        // The last reported progress must be exactly 100.
        Assert.Equal(100, progress.Last());
    }

    [Fact]
    public async Task UpdateAppliesPatchChainInOrder()
    {
        // A client at 1.0.0 makes the plan follow the patch chain instead of the full package.
        Directory.CreateDirectory(Path.Combine(_basePath, "client", "data"));
        File.WriteAllText(Path.Combine(_basePath, "client", "version.txt"), "1.0.0");
        File.WriteAllText(Path.Combine(_basePath, "client", "data", "realm.txt"), "realm 1.0.0");

        await UpdateAsync();

        Assert.Equal("1.1.0", ReadClientFile("version.txt"));
        Assert.Equal("realm 1.1.0", ReadClientFile("data/realm.txt"));
        Assert.Equal("1.0.1", ReadClientFile("data/first.txt"));
        // client.exe exists only in the full package, so its absence shows that the patches were
        // applied.
        Assert.False(File.Exists(Path.Combine(_basePath, "client", "client.exe")));
    }

    /// <summary>
    /// Rows: an up-to-date client needs nothing. An empty local version takes the full package.
    /// 1.0.0 follows 1.0.1 then 1.1.0, although the manifest lists them last first. 0.9.0 has no
    /// patch starting from it, so it falls back to the full package. With neither a full package
    /// nor a local version, no update is planned.
    /// </summary>
    [Theory]
    [InlineData("1.1.0", true, false, false, "")]
    [InlineData("", true, true, true, "1.1.0")]
    [InlineData("1.0.0", true, true, false, "1.0.1 1.1.0")]
    [InlineData("0.9.0", true, true, true, "1.1.0")]
    [InlineData("", false, false, false, "")]
    public void BuildPlanChoosesWhatToDownload(string localVersion, bool hasFullPackage, bool needsUpdate, bool useFullPackage, string steps)
    {
        var manifest = new Manifest
        {
            LatestVersion = "1.1.0",
            FullPackageUrl = hasFullPackage ? "http://127.0.0.1:1/full.zip" : null,
            Patches =
            {
                new PatchInfo { FromVersion = "1.0.1", ToVersion = "1.1.0", Url = "http://127.0.0.1:1/b.zip" },
                new PatchInfo { FromVersion = "1.0.0", ToVersion = "1.0.1", Url = "http://127.0.0.1:1/a.zip" }
            }
        };

        var plan = _service.BuildPlan(manifest, localVersion);

        Assert.Equal(needsUpdate, plan.NeedsUpdate);
        Assert.Equal(useFullPackage, plan.UseFullPackage);
        // Steps are compared as ToVersion values joined by spaces, so an empty plan gives an empty
        // string.
        Assert.Equal(steps, string.Join(" ", plan.Items.Select(item => item.ToVersion)));
    }

    [Fact]
    public async Task FetchManifestThrowsWhenServerAnswers404()
    {
        var config = new LauncherConfig { ServerBaseUrl = _server.BaseUrl };

        // No manifest.json is written here, so the server answers 404 and the fetch is expected to
        // throw.
        await Assert.ThrowsAsync<HttpRequestException>(() => _service.FetchManifestAsync(config, CancellationToken.None));
    }

    /// <summary>
    /// Two bad packages: a normal entry with a replaced hash, and a correct hash on an entry that
    /// climbs out of the client folder with "../".
    /// </summary>
    [Theory]
    [InlineData("data/realm.txt", false)]
    [InlineData("../x", true)]
    public async Task ApplyPlanRejectsBadPackageAndKeepsVersion(string entry, bool hashMatches)
    {
        var config = new LauncherConfig();
        // A known local version is stored first, so the test can show it is not advanced after the
        // failure.
        _service.SaveLocalVersion(_basePath, config, "1.0.0");
        var patch = MakePackage("bad.zip", "1.1.0", (entry, "bad"));
        patch.FromVersion = "1.0.0";
        if (!hashMatches)
        {
            // Overwrites the computed hash, so the downloaded file is expected to fail its check.
            patch.Sha256 = new string('0', 64);
        }

        var plan = _service.BuildPlan(new Manifest { LatestVersion = "1.1.0", Patches = { patch } }, "1.0.0");

        await Assert.ThrowsAsync<InvalidDataException>(() =>
            _service.ApplyPlanAsync(_basePath, config, plan, new Recorder(), CancellationToken.None));
        Assert.Equal("1.0.0", ReadClientFile("version.txt"));
        // "../x" would land in the launcher folder if it were extracted relative to the client
        // folder.
        Assert.False(File.Exists(Path.Combine(_basePath, "x")));
        Assert.False(File.Exists(Path.Combine(_basePath, "client", "data", "realm.txt")));
    }

    [Fact]
    public void FailedUpdateLeavesUpdateButtonToRetry()
    {
        var full = MakePackage("full.zip", "1.1.0", ("client.exe", "game"));
        // The full package's hash is replaced, so the form's update is expected to fail on the
        // hash check.
        var manifest = new Manifest { LatestVersion = "1.1.0", FullPackageUrl = full.Url, FullPackageSha256 = new string('0', 64) };
        File.WriteAllText(Path.Combine(_serverFolder, "manifest.json"), JsonSerializer.Serialize(manifest));
        // The config is placed next to the test binaries, where the form is expected to find it;
        // the finally block deletes it again.
        var configPath = Path.Combine(AppContext.BaseDirectory, "launcher.json");
        var config = new LauncherConfig { ServerBaseUrl = _server.BaseUrl, ClientFolder = Path.Combine(_basePath, "client") };
        File.WriteAllText(configPath, JsonSerializer.Serialize(config));
        try
        {
            using var form = new MainForm();
            // The status label is taken to be the form's first control.
            var status = form.Controls[0];
            var buttons = form.Controls.OfType<PictureBox>().ToList(); // Update, then Play
            form.Show();
            // Pumps the message loop up to 2000 times at 10 ms each (about 20 seconds) until the
            // status starts with "Erro", letting the form's asynchronous update finish.
            for (var wait = 0; !status.Text.StartsWith("Erro") && wait < 2000; wait++)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }

            Assert.Equal("Erro ao atualizar: SHA256 nao confere para o arquivo baixado.", status.Text);
            // After the failure, Update must stay visible and clickable so the user can retry,
            // while Play stays hidden.
            Assert.True(buttons[0].Visible && buttons[0].Enabled);
            Assert.False(buttons[1].Visible);
        }
        finally
        {
            File.Delete(configPath);
        }
    }

    // Serves 1.1.0 as a full package and as the patches 1.0.0 -> 1.0.1 -> 1.1.0 (listed last first),
    // then runs the update as MainForm does.
    private async Task<List<double>> UpdateAsync()
    {
        var full = MakePackage("full.zip", "1.1.0", ("client.exe", "game"), ("data/realm.txt", "realm 1.1.0"));
        var first = MakePackage("first.zip", "1.0.1", ("data/realm.txt", "realm 1.0.1"), ("data/first.txt", "1.0.1"));
        var second = MakePackage("second.zip", "1.1.0", ("data/realm.txt", "realm 1.1.0"));
        first.FromVersion = "1.0.0";
        second.FromVersion = "1.0.1";
        var manifest = new Manifest
        {
            LatestVersion = "1.1.0",
            FullPackageUrl = full.Url,
            FullPackageSha256 = full.Sha256,
            Patches = { second, first }
        };
        // Camel-case names check that the manifest is read regardless of property case.
        var camelCase = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
        File.WriteAllText(Path.Combine(_serverFolder, "manifest.json"), JsonSerializer.Serialize(manifest, camelCase));
        // Only the server URL is given, so the client folder and the other settings take their
        // defaults.
        File.WriteAllText(Path.Combine(_basePath, "launcher.json"), $"{{ \"ServerBaseUrl\": \"{_server.BaseUrl}\" }}");

        var config = await _service.LoadConfigAsync(_basePath);
        var fetched = await _service.FetchManifestAsync(config, CancellationToken.None);
        var plan = _service.BuildPlan(fetched, _service.GetLocalVersion(_basePath, config));
        var progress = new Recorder();
        await _service.ApplyPlanAsync(_basePath, config, plan, progress, CancellationToken.None);
        return progress.Values;
    }

    private PatchInfo MakePackage(string name, string toVersion, params (string Entry, string Text)[] files)
    {
        var path = Path.Combine(_serverFolder, name);
        // The archive is disposed before hashing so that its central directory is written to the
        // file.
        using (var archive = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
        {
            foreach (var (entry, text) in files)
            {
                using var writer = new StreamWriter(archive.CreateEntry(entry).Open());
                writer.Write(text);
            }
        }

        using var sha = SHA256.Create();
        // BitConverter gives uppercase hex pairs separated by dashes; removing the dashes leaves a
        // 64-character string.
        var hash = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", "");
        return new PatchInfo { ToVersion = toVersion, Url = _server.BaseUrl + name, Sha256 = hash };
    }

    private string ReadClientFile(string relativePath)
    {
        return File.ReadAllText(Path.Combine(_basePath, "client", relativePath));
    }

    /// <summary>
    /// Stores every reported value at once, unlike Progress&lt;T&gt;, which posts to a
    /// synchronization context, so all values are present when ApplyPlanAsync returns.
    /// </summary>
    private sealed class Recorder : IProgress<double>
    {
        public List<double> Values { get; } = new();

        public void Report(double value)
        {
            Values.Add(value);
        }
    }
}
