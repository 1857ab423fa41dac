/*
 * Checks a remote manifest for a newer Windows build, downloads and verifies the installer, then
 * hands the upgrade to a detached PowerShell process. CheckForUpdatesAsync fetches JSON from the
 * primary host, then the fallback host, and ParseWindowsManifest turns it into an UpdateInfo only
 * when the version is newer and the URL passes IsTrustedServerUrl. DownloadUpdateAsync takes that
 * UpdateInfo, streams the MSI into the updates folder, hashes it along the way and reports each
 * phase through UpdateProgress callbacks. LaunchMsiUpgradeDetached then runs msiexec once the
 * calling process has exited, and relaunches the app afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Callevia.Desktop.Updater;

/// <summary>
/// Version is the server's raw string, and CurrentVersion is the normalized local version.
/// SizeBytes is 0 when the manifest gives no usable size.
/// </summary>
public sealed record UpdateInfo(string Version, string CurrentVersion, string Changelog, string DownloadUrl, string Sha256, long SizeBytes);

/// <summary>
/// Phase takes the values "downloading", "verifying" and "installing" here. Percent is -1 while the
/// total size is unknown.
/// </summary>
public sealed record UpdateProgress(string Phase, int Percent, long LoadedBytes, long TotalBytes, string? Text = null, string? Error = null);

public sealed class AppUpdater : IDisposable
{
    // The manifest is fetched from the primary host first, then from the legacy host.
    // Downloads are accepted from either host.
    public const string PrimaryVersionUrl = "https://updates.example/app/version.json";
    public const string FallbackVersionUrl = "https://legacy-updates.example/app/version.json";
    public const string TrustedHost = "updates.example";
    public const string LegacyTrustedHost = "legacy-updates.example";

    /// <summary>
    /// A subfolder of the app-data directory that holds finished MSIs and in-flight .part files.
    /// </summary>
    private readonly string _updatesDir;
    private readonly string _currentVersion;
    private readonly HttpClient _http;
    private readonly bool _ownsClient;

    /// <summary>
    /// The current version is normalized once and reused for the User-Agent and for every
    /// newer-version comparison.
    /// </summary>
    public AppUpdater(string appDataDir, string currentVersion, HttpMessageHandler? handler = null)
    {
        _updatesDir = Path.Combine(appDataDir, "updates");
        _currentVersion = NormalizeVersion(currentVersion);
        // An injected handler lets tests drive the flow without real HTTP.
        _http = handler != null ? new HttpClient(handler, disposeHandler: false) : new HttpClient();
        _ownsClient = true;
        // A long timeout lets large installers finish, while the manifest check sets its own
        // shorter cancellation.
        _http.Timeout = TimeSpan.FromMinutes(10);
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("CalleviaDesktop/" + _currentVersion);
        _http.DefaultRequestHeaders.AcceptEncoding.Clear();
        // Asking for identity encoding keeps the body uncompressed, so Content-Length matches the
        // bytes counted for progress.
        _http.DefaultRequestHeaders.AcceptEncoding.Add(new StringWithQualityHeaderValue("identity"));
    }

    public string CurrentVersion => _currentVersion;

    /// <summary>
    /// Returns null on any network failure, on a bad manifest, or when no newer build exists. It
    /// does not throw for those cases.
    /// </summary>
    public async Task<UpdateInfo?> CheckForUpdatesAsync(CancellationToken ct = default)
    {
        using var reqCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Both the primary and the fallback requests use this token, so together they share a
        // single 8-second budget.
        reqCts.CancelAfter(TimeSpan.FromSeconds(8));

        // The millisecond query parameter makes each URL unique, which defeats intermediate caches
        // on top of the no-cache headers.
        string primaryUrl = $"{PrimaryVersionUrl}?t={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";
        using var req = new HttpRequestMessage(HttpMethod.Get, primaryUrl);
        req.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };

        // Try the primary host first; fall back to the legacy host on any failure
        // (DNS, TLS, non-success status) rather than declaring "no update" outright.
        HttpResponseMessage? resp = null;
        try
        {
            resp = await _http.SendAsync(req, HttpCompletionOption.ResponseContentRead, reqCts.Token);
            // A non-success response is disposed and treated like an exception, which sends
            // control to the fallback host.
            if (!resp.IsSuccessStatusCode) { resp.Dispose(); resp = null; }
        }
        catch { resp = null; }

        if (resp is null)
        {
            try
            {
                string fbUrl = $"{FallbackVersionUrl}?t={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";
                using var fbReq = new HttpRequestMessage(HttpMethod.Get, fbUrl);
                fbReq.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
                var fbResp = await _http.SendAsync(fbReq, HttpCompletionOption.ResponseContentRead, reqCts.Token);
                if (fbResp.IsSuccessStatusCode) resp = fbResp; else fbResp.Dispose();
            }
            catch { }
        }

        if (resp is null || !resp.IsSuccessStatusCode) return null;
        using (resp)
        {
            string json = await resp.Content.ReadAsStringAsync(reqCts.Token);
            var info = ParseWindowsManifest(json, _currentVersion);
            // With no applicable update, every leftover file in the updates folder is deleted.
            if (info is null) CleanupStaleUpdates();
            return info;
        }
    }

    /// <summary>
    /// Strict-parse the server manifest and extract the `windows` payload.
    /// Returns null when there's no windows payload, version or sha256 is empty,
    /// download URL is not an https URL on a trusted host, or version isn't strictly newer.
    /// </summary>
    public static UpdateInfo? ParseWindowsManifest(string? json, string currentVersion)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!root.TryGetProperty("windows", out var w) || w.ValueKind != JsonValueKind.Object) return null;

            string serverVersion = w.TryGetProperty("version", out var v) ? (v.GetString() ?? "").Trim() : "";
            string downloadUrl = w.TryGetProperty("downloadUrl", out var dl) ? (dl.GetString() ?? "").Trim() : "";
            // When the property is missing, a built-in default changelog text is used.
            string changelog = w.TryGetProperty("changelog", out var c) ? (c.GetString() ?? "").Trim() : "Улучшения стабильности и исправления ошибок.";
            string sha256 = w.TryGetProperty("sha256", out var sh) ? (sh.GetString() ?? "").Trim() : "";
            // A missing, non-numeric or non-integer size becomes 0, and the download then depends
            // on Content-Length for percentages.
            long size = w.TryGetProperty("size", out var sz) && sz.ValueKind == JsonValueKind.Number && sz.TryGetInt64(out long n) ? n : 0L;

            if (string.IsNullOrEmpty(serverVersion) || string.IsNullOrEmpty(sha256) || !IsTrustedServerUrl(downloadUrl)) return null;

            string cur = NormalizeVersion(currentVersion);
            if (!IsNewerVersion(serverVersion, cur)) return null;

            return new UpdateInfo(serverVersion, cur, changelog, downloadUrl, sha256, size);
        }
        catch { return null; }
    }

    /// <summary>
    /// Throws on an untrusted URL, an empty hash, an HTTP failure, a body under 1024 bytes or a
    /// hash mismatch. In each of those cases no .part file is left behind.
    /// </summary>
    public async Task<string> DownloadUpdateAsync(UpdateInfo info, Action<UpdateProgress> onProgress, CancellationToken ct = default)
    {
        if (!IsTrustedServerUrl(info.DownloadUrl))
            throw new InvalidOperationException("Недоверенный адрес обновления");
        if (string.IsNullOrEmpty(info.Sha256))
            throw new InvalidOperationException("Ошибка проверки SHA-256");

        Directory.CreateDirectory(_updatesDir);

        // Everything except digits and dots is stripped for the file name, so "1.2.3-beta" gives
        // "1.2.3" and "beta" gives "latest".
        string safeVer = Regex.Replace(info.Version, @"[^0-9.]", "");
        if (string.IsNullOrEmpty(safeVer)) safeVer = "latest";

        // Reuse an earlier download only when it matches the manifest SHA-256.
        string targetPath = Path.Combine(_updatesDir, "Callevia-Setup-" + safeVer + ".msi");
        string partPath = targetPath + ".part";
        // A complete MSI from an earlier run is returned immediately, but only after hashing the
        // whole file on disk.
        if (File.Exists(targetPath) && !string.IsNullOrEmpty(info.Sha256) &&
            string.Equals(ComputeFileSha256(targetPath), info.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            long total = new FileInfo(targetPath).Length;
            onProgress?.Invoke(new UpdateProgress("installing", 100, total, total, Text: "Запуск установки…"));
            return targetPath;
        }

        onProgress?.Invoke(new UpdateProgress("downloading", 0, 0, info.SizeBytes, Text: "Подключение к серверу…"));

        try
        {
            // A stale partial file is removed first, so FileMode.Create never appends to old
            // bytes.
            if (File.Exists(partPath)) File.Delete(partPath);

            // Cache-bust the download URL in addition to the Cache-Control header.
            string separator = info.DownloadUrl.Contains('?') ? "&" : "?";
            // A URL such as ".../setup.msi?x=1" gets "&t=..." appended, and one without a query
            // gets "?t=...".
            string noCacheUrl = info.DownloadUrl + separator + "t=" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            using var req = new HttpRequestMessage(HttpMethod.Get, noCacheUrl);
            req.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };

            // Reading only the headers lets the body stream in chunks rather than be buffered
            // whole in memory.
            using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!resp.IsSuccessStatusCode)
                throw new InvalidOperationException($"Сервер вернул HTTP {(int)resp.StatusCode}");

            // The server's Content-Length takes precedence over the manifest size. If both are
            // missing, total stays 0.
            long total = resp.Content.Headers.ContentLength ?? info.SizeBytes;
            long loaded = 0;
            var sw = Stopwatch.StartNew();
            // Starting at -200 makes the first chunk report at once, because 0 - (-200) >= 100.
            long lastReportMs = -200;

            using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            using (var netStream = await resp.Content.ReadAsStreamAsync(ct))
            using (var fs = new FileStream(partPath, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true))
            {
                byte[] buffer = new byte[65536];
                int read;
                while ((read = await netStream.ReadAsync(buffer, ct)) > 0)
                {
                    // Hash the bytes as they pass through so the install path needs no
                    // second pass over the (large) MSI after the download completes.
                    await fs.WriteAsync(buffer.AsMemory(0, read), ct);
                    hasher.AppendData(buffer, 0, read);
                    loaded += read;

                    long ms = sw.ElapsedMilliseconds;
                    // Reports are throttled to about one per 100 ms, and the chunk that reaches
                    // the expected total is always reported.
                    if (ms - lastReportMs >= 100 || (total > 0 && loaded >= total))
                    {
                        lastReportMs = ms;
                        // For example, 5,000,000 of 20,000,000 bytes gives 25. Min caps the value
                        // at 100 if the server sends more than announced.
                        int pct = total > 0 ? (int)Math.Min(100, (loaded * 100 / total)) : -1;
                        string text = pct >= 0 ? $"Загрузка… {pct}%" : "Загрузка…";
                        onProgress?.Invoke(new UpdateProgress("downloading", pct, loaded, total, Text: text));
                    }
                }
                await fs.FlushAsync(ct);
            }

            // A near-empty body, such as an error page, is rejected before hashing is considered.
            if (loaded < 1024) throw new InvalidOperationException("Файл обновления повреждён");

            onProgress?.Invoke(new UpdateProgress("verifying", 100, loaded, loaded, Text: "Проверка целостности…"));
            // Convert.ToHexString yields uppercase hex, and the case-insensitive comparison also
            // accepts a lowercase manifest hash.
            if (!string.Equals(Convert.ToHexString(hasher.GetHashAndReset()), info.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Ошибка проверки SHA-256");
            }

            // The file is renamed into place only after verification, so targetPath never holds an
            // unverified MSI.
            File.Move(partPath, targetPath, overwrite: true);
            onProgress?.Invoke(new UpdateProgress("installing", 100, loaded, loaded, Text: "Запуск установки…"));
            return targetPath;
        }
        catch
        {
            // Cleanup errors are swallowed, so the rethrow always surfaces the original failure.
            try { if (File.Exists(partPath)) File.Delete(partPath); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Spawn PowerShell to run the msiexec upgrade, wait for the calling process PID
    /// to exit, then relaunch the installed instance.
    /// </summary>
    public static void LaunchMsiUpgradeDetached(string msiPath, int currentPid)
    {
        string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        // This is the default per-machine install location that the script prefers for the
        // relaunch.
        string installedExe = Path.Combine(pf, "Callevia", "Callevia.exe");

        // The running binary is the relaunch fallback when the default install location has no executable.
        string selfExe = Environment.ProcessPath ?? installedExe;

        // /qb shows a basic progress window while installing.
        string msiEsc = msiPath.Replace("'", "''");
        // Doubling single quotes keeps each path literal inside PowerShell's single-quoted
        // strings.
        string exeEsc = installedExe.Replace("'", "''");
        string selfEsc = selfExe.Replace("'", "''");
        // The script polls the PID every 250 ms for at most 40 tries, about 10 seconds, then
        // installs regardless. It relaunches only when msiexec returns 0 or 3010.
        string script =
            $"$pidToWait = {currentPid}; " +
            $"for ($i = 0; $i -lt 40; $i++) {{ if (-not (Get-Process -Id $pidToWait -ErrorAction SilentlyContinue)) {{ break }}; Start-Sleep -Milliseconds 250 }}; " +
            $"$p = Start-Process -FilePath 'msiexec.exe' -ArgumentList @('/i', '{msiEsc}', '/qb') -Wait -PassThru; " +
            $"if ($p -and ($p.ExitCode -eq 0 -or $p.ExitCode -eq 3010)) {{ " +
            $"  $exe = if (Test-Path '{exeEsc}') {{ '{exeEsc}' }} else {{ '{selfEsc}' }}; " +
            $"  if (Test-Path $exe) {{ Start-Process -FilePath $exe }}; }}";

        // Encode the script as Base64 UTF-16LE to entirely bypass shell string-parsing escaping rules.
        string encodedScript = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));

        var psi = new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = "-NoProfile -NonInteractive -WindowStyle Hidden -EncodedCommand " + encodedScript,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };
        // The process is not awaited, so the caller is expected to exit and release the files the
        // installer replaces.
        Process.Start(psi);
    }

    /// <summary>The URL must be https and point at one of the allowed hosts.</summary>
    public static bool IsTrustedServerUrl(string? url)
    {
        // An empty, relative or unparsable URL is rejected before the host is inspected.
        if (string.IsNullOrWhiteSpace(url)) return false;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) return false;
        // Only the exact host names match. Subdomains and look-alike hosts are rejected, and so is
        // any non-https scheme.
        return string.Equals(uri.Host, TrustedHost, StringComparison.OrdinalIgnoreCase)
            || string.Equals(uri.Host, LegacyTrustedHost, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Drops everything from the first '+' or '-', then strips non-digits. For example,
    /// "1.4.0-rc.1+abc" gives "1.4.0", and "" or "dev" gives "0.0.0".
    /// </summary>
    public static string NormalizeVersion(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "0.0.0";
        int cut = raw.IndexOfAny(new[] { '+', '-' });
        string clean = Regex.Replace(cut >= 0 ? raw[..cut] : raw, @"[^0-9.]", "");
        return string.IsNullOrEmpty(clean) ? "0.0.0" : clean;
    }

    /// <summary>
    /// Parts are compared numerically, and missing parts count as 0. "1.10" vs "1.9.5" is newer
    /// because 10 &gt; 9, while "1.2" vs "1.2.0" is not. A part that overflows int also counts as
    /// 0.
    /// </summary>
    public static bool IsNewerVersion(string latest, string current)
    {
        string lClean = NormalizeVersion(latest);
        string cClean = NormalizeVersion(current);
        string[] lParts = lClean.Split('.', StringSplitOptions.RemoveEmptyEntries);
        string[] cParts = cClean.Split('.', StringSplitOptions.RemoveEmptyEntries);
        int maxLen = Math.Max(lParts.Length, cParts.Length);
        for (int i = 0; i < maxLen; i++)
        {
            int lNum = i < lParts.Length && int.TryParse(lParts[i], out int ln) ? ln : 0;
            int cNum = i < cParts.Length && int.TryParse(cParts[i], out int cn) ? cn : 0;
            if (lNum > cNum) return true;
            if (lNum < cNum) return false;
        }
        return false;
    }

    private static string ComputeFileSha256(string path)
    {
        using var fs = File.OpenRead(path);
        // Returns uppercase hex, matching the format of the in-stream hash computed during
        // download.
        return Convert.ToHexString(SHA256.HashData(fs));
    }

    private void CleanupStaleUpdates()
    {
        try
        {
            if (!Directory.Exists(_updatesDir)) return;
            foreach (var f in Directory.EnumerateFiles(_updatesDir))
            {
                // Each file is deleted on its own, so a locked file does not stop the rest from
                // being removed.
                try { File.Delete(f); } catch { }
            }
        }
        catch { }
    }

    public void Dispose()
    {
        // This disposes the HttpClient but not an injected handler, which was created with
        // disposeHandler set to false.
        if (_ownsClient) _http.Dispose();
    }
}
