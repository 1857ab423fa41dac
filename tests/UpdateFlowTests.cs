/*
 * Runs AppUpdater against FakeServer, an HTTP handler that answers from a route table and records
 * each request, with a fresh temporary app-data folder for each test. xUnit builds a new instance
 * for each test, so routes, requests and folder never carry over, and Dispose deletes the folder.
 * The installer is 4096 seeded random bytes, and its hash decides the outcome of the download
 * tests: progress and verification, refusal of bad files and reuse of a file already verified.
 */
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using Callevia.Desktop.Updater;
using Xunit;

namespace Callevia.Desktop.Tests;

public class UpdateFlowTests : IDisposable
{
    private const string InstallerUrl = "https://legacy-updates.example/app/Callevia-Setup-1.1.0.msi";

    private readonly string _appDataDir = Path.Combine(Path.GetTempPath(), "callevia-tests-" + Guid.NewGuid().ToString("N"));
    private readonly FakeServer _server = new();
    private readonly byte[] _installer = new byte[4096];

    /// <summary>
    /// A fixed seed makes the installer bytes, and so their hash, the same on every run.
    /// </summary>
    public UpdateFlowTests() => new Random(7).NextBytes(_installer);

    public void Dispose()
    {
        if (Directory.Exists(_appDataDir)) Directory.Delete(_appDataDir, true);
    }

    private string UpdatesDir => Path.Combine(_appDataDir, "updates");

    /// <summary>
    /// Gives upper-case hex without dashes; one test passes it lower-cased and the download still
    /// succeeds.
    /// </summary>
    private static string Sha256Hex(byte[] data) => BitConverter.ToString(SHA256.Create().ComputeHash(data)).Replace("-", "");

    private UpdateInfo Info(string sha256) => new("1.1.0", "1.0.0", "", InstallerUrl, sha256, 0);

    /// <summary>
    /// The check tests fetch only the manifest, so this hash is never compared with a file.
    /// </summary>
    private static Func<HttpResponseMessage> Manifest(string version) => () => new HttpResponseMessage(HttpStatusCode.OK)
    {
        Content = new StringContent($"{{\"windows\": {{\"version\": \"{version}\", \"downloadUrl\": \"{InstallerUrl}\", \"sha256\": \"AB\"}}}}")
    };

    private string WriteInstaller(string name)
    {
        Directory.CreateDirectory(UpdatesDir);
        string path = Path.Combine(UpdatesDir, name);
        File.WriteAllBytes(path, _installer);
        return path;
    }

    [Fact]
    public async Task Check_FallsBackToLegacyHostWhenPrimaryFails()
    {
        // The primary host answers 500; Requests shows that it was asked first and the legacy host
        // second.
        _server.Routes[AppUpdater.PrimaryVersionUrl] = () => new HttpResponseMessage(HttpStatusCode.InternalServerError);
        _server.Routes[AppUpdater.FallbackVersionUrl] = Manifest("1.1.0");
        using var updater = new AppUpdater(_appDataDir, "1.0.0", _server);

        var info = await updater.CheckForUpdatesAsync();

        Assert.Equal("1.1.0", info?.Version);
        Assert.Equal(new[] { "updates.example", "legacy-updates.example" }, _server.Requests.Select(u => u.Host));
    }

    [Fact]
    public async Task Check_ClearsUpdatesFolderOnlyWhenManifestOffersNothingNewer()
    {
        string stale = WriteInstaller("Callevia-Setup-1.0.0.msi");
        using var updater = new AppUpdater(_appDataDir, "1.0.0", _server);

        // Neither host answers: no manifest, so the folder is left alone.
        Assert.Null(await updater.CheckForUpdatesAsync());
        Assert.True(File.Exists(stale));

        _server.Routes[AppUpdater.PrimaryVersionUrl] = Manifest("1.0.0");
        // A manifest offering only the current version counts as nothing newer, and only then is
        // the folder emptied.
        Assert.Null(await updater.CheckForUpdatesAsync());
        Assert.Empty(Directory.GetFiles(UpdatesDir));
    }

    [Fact]
    public async Task Download_ReportsProgressVerifiesAndLeavesInstaller()
    {
        _server.Routes[InstallerUrl] = () => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(_installer) };
        using var updater = new AppUpdater(_appDataDir, "1.0.0", _server);
        var phases = new List<UpdateProgress>();

        string path = await updater.DownloadUpdateAsync(Info(Sha256Hex(_installer).ToLowerInvariant()), phases.Add);

        Assert.Equal(Path.Combine(UpdatesDir, "Callevia-Setup-1.1.0.msi"), path);
        Assert.Equal(_installer, File.ReadAllBytes(path));
        // No .part file remains once the download has passed verification.
        Assert.False(File.Exists(path + ".part"));
        Assert.Equal(new[] { "downloading", "verifying", "installing" }, phases.Select(p => p.Phase).Distinct());
        // Phases are compared after Distinct, in first-seen order; at least one downloading report
        // must show the full length at 100 percent.
        Assert.Contains(phases, p => p.Phase == "downloading" && p.Percent == 100 && p.LoadedBytes == _installer.Length);
    }

    /// <summary>
    /// Row one is the full body with a wrong hash; in row two the hash matches a 100-byte body, yet
    /// it is still refused with its own message, so more than the hash is checked.
    /// </summary>
    [Theory]
    [InlineData(4096, false, "Ошибка проверки SHA-256")]
    [InlineData(100, true, "Файл обновления повреждён")]
    public async Task Download_RefusesBadInstallerAndLeavesNoFile(int size, bool rightHash, string message)
    {
        byte[] body = _installer.Take(size).ToArray();
        _server.Routes[InstallerUrl] = () => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) };
        using var updater = new AppUpdater(_appDataDir, "1.0.0", _server);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => updater.DownloadUpdateAsync(Info(rightHash ? Sha256Hex(body) : Sha256Hex(new byte[1])), _ => { }));

        Assert.Equal(message, error.Message);
        // Either refusal leaves nothing in the updates folder.
        Assert.Empty(Directory.GetFiles(UpdatesDir));
    }

    [Fact]
    public async Task Download_ReusesVerifiedInstallerWithoutRequest()
    {
        // A file already at the target name with the right hash is returned as it is; the empty
        // request list shows that no HTTP call was made.
        string cached = WriteInstaller("Callevia-Setup-1.1.0.msi");
        using var updater = new AppUpdater(_appDataDir, "1.0.0", _server);

        string path = await updater.DownloadUpdateAsync(Info(Sha256Hex(_installer)), _ => { });

        Assert.Equal(cached, path);
        Assert.Empty(_server.Requests);
    }

    /// <summary>Answers each request by its URL without the query; 404 for any other.</summary>
    private sealed class FakeServer : HttpMessageHandler
    {
        public readonly Dictionary<string, Func<HttpResponseMessage>> Routes = new();
        public readonly List<Uri> Requests = new();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests.Add(request.RequestUri!);
            // GetLeftPart(Path) drops any query, so a query added by the updater still hits its
            // route, while Requests keeps the full URI.
            return Task.FromResult(Routes.TryGetValue(request.RequestUri!.GetLeftPart(UriPartial.Path), out var answer)
                ? answer()
                : new HttpResponseMessage(HttpStatusCode.NotFound));
        }
    }
}
