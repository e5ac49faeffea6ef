using LauncherAI;
using Xunit;

namespace LauncherAI.Tests;

public sealed class UpdateServiceTests : IDisposable
{
    private readonly string _basePath = Path.Combine(Path.GetTempPath(), "launcher-tests-" + Guid.NewGuid().ToString("N"));
    private readonly UpdateService _service = new();

    public UpdateServiceTests()
    {
        Directory.CreateDirectory(_basePath);
    }

    public void Dispose()
    {
        Directory.Delete(_basePath, true);
    }

    [Fact]
    public async Task LoadConfigWritesDefaultsWhenMissing()
    {
        var config = await _service.LoadConfigAsync(_basePath);

        Assert.Equal("client", config.ClientFolder);
        var written = File.ReadAllText(Path.Combine(_basePath, "launcher.json"));
        Assert.Contains("\"ServerBaseUrl\": \"https://game-launcher.example/client\"", written);
    }
}
