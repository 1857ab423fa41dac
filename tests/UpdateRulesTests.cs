/*
 * Checks AppUpdater's static manifest parsing and version comparison directly, with no network or
 * files.
 */
using Callevia.Desktop.Updater;
using Xunit;

namespace Callevia.Desktop.Tests;

public class UpdateRulesTests
{
    private const string GoodUrl = "https://updates.example/app/Callevia-Setup-1.1.0.msi";

    private static string Manifest(string version, string url, string sha256) =>
        $"{{\"windows\": {{\"version\": \"{version}\", \"downloadUrl\": \"{url}\", \"sha256\": \"{sha256}\", \"size\": 2048, \"changelog\": \"Новое\"}}}}";

    [Fact]
    public void ParseWindowsManifest_AcceptsGoodManifest()
    {
        // The current version carries build metadata, and the result reports it stripped to 1.0.0.
        var info = AppUpdater.ParseWindowsManifest(Manifest("1.1.0", GoodUrl, "ABCD"), "1.0.0+abc");

        Assert.NotNull(info);
        Assert.Equal(("1.1.0", "1.0.0", "Новое", GoodUrl, "ABCD", 2048L),
            (info!.Version, info.CurrentVersion, info.Changelog, info.DownloadUrl, info.Sha256, info.SizeBytes));
    }

    /// <summary>
    /// Each row must give null rather than throw: no windows section, an empty version, an empty
    /// hash, plain http, another host, a subdomain of the update host, a version that is not newer,
    /// and cut-off JSON.
    /// </summary>
    [Theory]
    [InlineData("{\"mac\": {\"version\": \"2.0.0\"}}")]
    [InlineData("{\"windows\": {\"version\": \"\", \"downloadUrl\": \"" + GoodUrl + "\", \"sha256\": \"AB\"}}")]
    [InlineData("{\"windows\": {\"version\": \"1.1.0\", \"downloadUrl\": \"" + GoodUrl + "\", \"sha256\": \"\"}}")]
    [InlineData("{\"windows\": {\"version\": \"1.1.0\", \"downloadUrl\": \"http://updates.example/a.msi\", \"sha256\": \"AB\"}}")]
    [InlineData("{\"windows\": {\"version\": \"1.1.0\", \"downloadUrl\": \"https://evil.example/a.msi\", \"sha256\": \"AB\"}}")]
    [InlineData("{\"windows\": {\"version\": \"1.1.0\", \"downloadUrl\": \"https://cdn.updates.example/a.msi\", \"sha256\": \"AB\"}}")]
    [InlineData("{\"windows\": {\"version\": \"1.0.0\", \"downloadUrl\": \"" + GoodUrl + "\", \"sha256\": \"AB\"}}")]
    [InlineData("{\"windows\": {\"version\": ")]
    public void ParseWindowsManifest_RefusesBadManifest(string json)
    {
        Assert.Null(AppUpdater.ParseWindowsManifest(json, "1.0.0"));
    }

    [Fact]
    public void IsNewerVersion_ComparesNormalizedNumericParts()
    {
        Assert.Equal("2.1.0", AppUpdater.NormalizeVersion("2.1.0-rc1+abc"));
        // 1.2 and 1.2.0 compare as equal: neither is newer than the other.
        Assert.False(AppUpdater.IsNewerVersion("1.2", "1.2.0"));
        Assert.False(AppUpdater.IsNewerVersion("1.2.0", "1.2"));
        // Parts compare as numbers, not as text, so 10 is newer than 9.
        Assert.True(AppUpdater.IsNewerVersion("1.10", "1.9"));
        Assert.False(AppUpdater.IsNewerVersion("1.9", "1.10"));
        // After normalizing, 2.1.0-rc1 equals 2.1.0, so the pre-release is not newer.
        Assert.False(AppUpdater.IsNewerVersion("2.1.0-rc1", "2.1.0"));
    }
}
