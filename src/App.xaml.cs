/*
 * Runs a startup updater that shows a progress window and fetches a JSON manifest naming the
 * latest installer's URL and SHA-256. It compares that hash with an installer cached under local
 * application data. A matching cache is launched directly; otherwise the new file is streamed to a
 * temporary .part file, hash-checked, moved over the cached copy and launched. Manifest, download
 * and verification failures fall back to the cached installer when one exists, or show an error
 * box when none does. Progress reaches the window through a view model updated on the UI thread,
 * and the cancel button and the download share one cancellation source.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace RalsaVex.Bootstrapper;

public partial class App : Application
{
    /// <summary>
    /// A ticks-based ts query value is appended to this on every run, so each request has a
    /// distinct URL.
    /// </summary>
    private const string ManifestUrl =
        "https://app.ralsavex.example/wpfiles/manifest.json";

    /// <summary>
    /// Non-null only while a download runs; RunUpdateFlowAsync disposes and clears it in its
    /// finally block, so a cancel click before or after the download does nothing.
    /// </summary>
    private CancellationTokenSource? _downloadCts;
    private readonly TelemetryService _telemetry = new TelemetryService();

    /// <summary>
    /// Folder holding the cached installer and the temporary download files; OnStartup creates it
    /// before anything is written.
    /// </summary>
    private static readonly string LocalRoot =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RalsaVex",
            "Installer");

    private static readonly string MainInstallerPath =
        Path.Combine(LocalRoot, "RalsaVexInstaller.exe");

    /// <summary>
    /// Shared by every client from CreateHttpClient; the callback accepts a server certificate only
    /// when no SSL policy errors are reported.
    /// </summary>
    internal static readonly HttpMessageHandler SharedSslHandler =
        new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback =
                (request, cert, chain, errors) =>
                    errors == System.Net.Security.SslPolicyErrors.None
        };

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // The process then stays alive until the explicit Shutdown in the finally block, whatever
        // happens to the window.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        Directory.CreateDirectory(LocalRoot);

        var vm = new UpdateViewModel
        {
            CancelCommand = new RelayCommand(() =>
            {
                // Cancel on a source that has just been disposed would throw, so any exception
                // from a late click is dropped.
                try { _downloadCts?.Cancel(); } catch { }
            })
        };

        var win = new UpdateWindow { DataContext = vm };
        MainWindow = win;
        win.Show();

        await _telemetry.TrackAsync("app_launched");

        // The outer finally closes the window and shuts down on every outcome, including the early
        // returns that launch the cached installer.
        try
        {
            try
            {
                await RunUpdateFlowAsync(vm);
            }
            // An HttpClient timeout also surfaces as a cancellation; it is a failure, so it takes the
            // failure path below and shows the error box when there is no cached installer.
            catch (OperationCanceledException ex) when (ex.InnerException is not TimeoutException)
            {
                await _telemetry.TrackAsync("update_cancelled");

                // A user cancellation with no cached installer falls out of this block with no
                // message, and the app then exits.
                if (File.Exists(MainInstallerPath))
                {
                    await SetStatusAsync(vm, "Download cancelled. Starting cached installer...", true);
                    vm.IsCancelVisible = false;
                    await Task.Delay(700);
                    StartProcess(MainInstallerPath);
                    return;
                }
            }
            catch (Exception ex)
            {
                await _telemetry.TrackAsync("update_failed");

                if (File.Exists(MainInstallerPath))
                {
                    await SetStatusAsync(vm, "Unexpected error. Starting cached installer...", true);
                    await Task.Delay(900);
                    StartProcess(MainInstallerPath);
                    return;
                }

                MessageBox.Show(
                    "Could not start the installer.\n\n" +
                    "Please check your internet connection and try again.\n\n" +
                    "Details: " + ex.Message,
                    "RalsaVex Setup — Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
        finally
        {
            // Close is guarded so a failure there cannot skip Shutdown, which would leave the
            // process running under the explicit shutdown mode.
            try { win.Close(); } catch { }
            Shutdown();
        }
    }

    /// <summary>
    /// Chooses between launching the cached installer and downloading a new one; it returns after
    /// starting a process and throws when it has nothing to launch, leaving the error report to
    /// OnStartup.
    /// </summary>
    private async Task RunUpdateFlowAsync(UpdateViewModel vm)
    {
        await SetStatusAsync(vm, "Checking for updates...", indeterminate: true);

        InstallerInfo? info = null;
        try
        {
            // The client's own 30-second timeout is shorter than this 60-second token, so it
            // normally fires first.
            using var shortCts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            info = await LoadInstallerInfoAsync(shortCts.Token);
        }
        catch (Exception)
        {
            // Any manifest failure, a JSON parse error included, lands here, and a cached
            // installer is launched instead of reporting it.
            if (File.Exists(MainInstallerPath))
            {
                await SetStatusAsync(vm, "Offline mode. Starting cached installer...", indeterminate: true);
                await Task.Delay(700);
                StartProcess(MainInstallerPath);
                return;
            }

            throw;
        }

        // A null result means the manifest had no installer object; empty fields are treated the
        // same way.
        if (info == null ||
            string.IsNullOrWhiteSpace(info.Url) ||
            string.IsNullOrWhiteSpace(info.LatestVersion) ||
            string.IsNullOrWhiteSpace(info.Sha256))
        {
            if (File.Exists(MainInstallerPath))
            {
                await SetStatusAsync(vm, "Update info is missing. Starting cached installer...", indeterminate: true);
                await Task.Delay(700);
                StartProcess(MainInstallerPath);
                return;
            }

            throw new InvalidOperationException("Manifest does not contain valid installer update info.");
        }

        var needDownload = true;
        if (File.Exists(MainInstallerPath))
        {
            // ComputeSha256Hex returns lowercase hex, and the case-insensitive compare accepts a
            // manifest hash in either case.
            var localHash = ComputeSha256Hex(MainInstallerPath);
            if (localHash.Equals(info.Sha256, StringComparison.OrdinalIgnoreCase))
                needDownload = false;
        }

        if (!needDownload)
        {
            await SetStatusAsync(vm, "Up to date. Starting installer...", indeterminate: true);
            await Task.Delay(500);
            StartProcess(MainInstallerPath);
            return;
        }

        await _telemetry.TrackAsync("update_started");

        await SetStatusAsync(vm, "Downloading latest installer...", indeterminate: false);
        vm.ProgressPercent = 0;
        vm.IsCancelVisible = true;

        // The download is written under this name first and moved over the cached installer only
        // after its hash matches, so a bad download never replaces the cached copy.
        var tempNew = Path.Combine(LocalRoot, "RalsaVexInstaller.new.exe");

        try
        {
            // Covers the download only; the cancel button cancels this same source.
            _downloadCts = new CancellationTokenSource(TimeSpan.FromMinutes(30));

            // Created on the UI thread, so Progress runs this callback there through the captured
            // synchronization context and the view model can be set directly.
            var progress = new Progress<DownloadProgress>(p =>
            {
                if (p.TotalBytes.HasValue && p.TotalBytes.Value > 0 && p.Percent.HasValue)
                {
                    vm.IsIndeterminate = false;
                    // Clamped because Percent can exceed 100 if more bytes arrive than
                    // Content-Length announced.
                    vm.ProgressPercent = Math.Max(0, Math.Min(100, p.Percent.Value));
                    vm.IsPercentVisible = true;
                    vm.PercentText = $"{p.Percent.Value:0}%";
                }
                else
                {
                    // Without a known length the bar switches to indeterminate and the percentage
                    // is hidden.
                    vm.IsIndeterminate = true;
                    vm.ProgressPercent = 0;
                    vm.IsPercentVisible = false;
                    vm.PercentText = "";
                }

                vm.SpeedText = FormatSize(p.BytesPerSecond) + "/s";
                vm.SizeText = p.TotalBytes.HasValue
                    ? FormatSize(p.DownloadedBytes) + " / " + FormatSize(p.TotalBytes.Value)
                    : FormatSize(p.DownloadedBytes);
                vm.EtaText = p.Eta.HasValue ? "ETA " + FormatTime(p.Eta.Value) : "";
            });

            await DownloadWithProgressAsync(info.Url, tempNew, progress, _downloadCts.Token);

            // Progress posts its reports to the dispatcher; yielding lets the pending ones run
            // first, so they cannot bring the cleared texts back during verification.
            await System.Windows.Threading.Dispatcher.Yield();

            vm.IsCancelVisible = false;
            vm.IsPercentVisible = false;
            vm.SpeedText = "";
            vm.SizeText = "";
            vm.EtaText = "";

            await SetStatusAsync(vm, "Verifying installer file...", indeterminate: true);
            var actualSha = ComputeSha256Hex(tempNew);
            if (!actualSha.Equals(info.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Downloaded installer SHA-256 mismatch.");

            await SetStatusAsync(vm, "Updating local installer...", indeterminate: true);

            ReplaceFileWithRetry(tempNew, MainInstallerPath);
            await _telemetry.TrackAsync("update_completed");

            await SetStatusAsync(vm, "Starting installer...", indeterminate: true);
            await Task.Delay(400);
            StartProcess(MainInstallerPath);
        }
        catch (OperationCanceledException)
        {
            // Removes both the finished temporary file and a leftover .part file before the
            // cancellation propagates to OnStartup.
            try { if (File.Exists(tempNew)) File.Delete(tempNew); } catch { }
            try { if (File.Exists(tempNew + ".part")) File.Delete(tempNew + ".part"); } catch { }
            throw;
        }
        catch (Exception)
        {
            // After a failure, a hash mismatch included, the cached installer is launched if
            // present. That cached copy may be an older version. Without one, the rethrow reaches
            // OnStartup, which reports update_failed itself.
            if (File.Exists(MainInstallerPath))
            {
                await _telemetry.TrackAsync("update_failed");
                await SetStatusAsync(vm, "Update failed. Starting cached installer...", indeterminate: true);

                vm.IsCancelVisible = false;
                vm.SpeedText = "";
                vm.SizeText = "";
                vm.EtaText = "";

                await Task.Delay(900);
                StartProcess(MainInstallerPath);
                return;
            }

            throw;
        }
        finally
        {
            _downloadCts?.Dispose();
            _downloadCts = null;
        }
    }

    /// <summary>
    /// Runs the updates through the dispatcher so it can be awaited from any thread; switching to
    /// indeterminate also zeroes the bar.
    /// </summary>
    private static async Task SetStatusAsync(UpdateViewModel vm, string text, bool indeterminate)
    {
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            vm.StatusText = text;
            vm.IsIndeterminate = indeterminate;
            if (indeterminate) vm.ProgressPercent = 0;
        });
    }

    private static void StartProcess(string exePath)
    {
        try
        {
            // Shell execution lets Windows launch the executable as a user would, which is what
            // allows an elevation prompt.
            Process.Start(new ProcessStartInfo
            {
                FileName = exePath,
                UseShellExecute = true
            });
        }
        catch (Win32Exception ex)
        {
            // A failed start, e.g. a declined elevation prompt, is shown once here. Letting it reach
            // the failure handlers would start the same installer again.
            MessageBox.Show(
                "Could not start the installer.\n\nDetails: " + ex.Message,
                "RalsaVex Setup — Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Streams the response body into destPath plus .part and moves it to destPath only after the
    /// copy has finished and been flushed, so destPath never holds a partial file.
    /// </summary>
    private static async Task DownloadWithProgressAsync(
        string url,
        string destPath,
        IProgress<DownloadProgress>? progress,
        CancellationToken ct)
    {
        using var http = CreateHttpClient(timeout: TimeSpan.FromMinutes(30));
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 RalsaVexBootstrapper");

        // ResponseHeadersRead returns once headers arrive, so the body is read as a stream instead
        // of being buffered whole in memory; EnsureSuccessStatusCode then throws on a non-success
        // status.
        using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();

        Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);
        var part = destPath + ".part";

        var total = resp.Content.Headers.ContentLength; // may be null
        var sw = Stopwatch.StartNew();
        long downloaded = 0;
        var lastReport = DateTime.UtcNow;

        await using (var input = await resp.Content.ReadAsStreamAsync(ct))
        await using (var output = new FileStream(
            part,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 128 * 1024,
            useAsync: true))
        {
            var buffer = new byte[128 * 1024];
            while (true)
            {
                var read = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), ct);
                if (read <= 0) break;

                await output.WriteAsync(buffer.AsMemory(0, read), ct);
                downloaded += read;

                // Reports are throttled to one per 250 ms so the UI thread is not flooded; the
                // report after the loop delivers the final totals.
                var now = DateTime.UtcNow;
                if ((now - lastReport).TotalMilliseconds >= 250)
                {
                    lastReport = now;
                    progress?.Report(DownloadProgress.From(downloaded, total, sw.Elapsed));
                }
            }

            await output.FlushAsync(ct);
        }

        progress?.Report(DownloadProgress.From(downloaded, total, sw.Elapsed));

        ReplaceFileWithRetry(part, destPath);
    }

    /// <summary>
    /// Immutable snapshot of a download's state, built only through From.
    /// </summary>
    private readonly struct DownloadProgress
    {
        public long DownloadedBytes { get; }
        public long? TotalBytes { get; }
        public double? Percent { get; }
        public double BytesPerSecond { get; }
        public TimeSpan? Eta { get; }

        private DownloadProgress(long downloaded, long? total, double? percent, double bps, TimeSpan? eta)
        {
            DownloadedBytes = downloaded;
            TotalBytes = total;
            Percent = percent;
            BytesPerSecond = bps;
            Eta = eta;
        }

        /// <summary>
        /// Example: 50 MB downloaded after 10 s of a 200 MB file gives 5 MB/s, Percent 25 and an
        /// ETA of 150 MB / 5 MB/s = 30 s. With no or zero total, Percent and Eta stay null; with
        /// nothing downloaded yet, speed is 0 and Eta stays null.
        /// </summary>
        public static DownloadProgress From(long downloaded, long? total, TimeSpan elapsed)
        {
            var secs = elapsed.TotalSeconds;
            var bps = (downloaded > 0 && secs > 0) ? (downloaded / secs) : 0;

            double? percent = null;
            TimeSpan? eta = null;
            if (total.HasValue && total.Value > 0)
            {
                percent = downloaded * 100.0 / total.Value;
                var remaining = Math.Max(0, total.Value - downloaded);
                if (bps > 0) eta = TimeSpan.FromSeconds(remaining / bps);
            }

            return new DownloadProgress(downloaded, total, percent, bps, eta);
        }
    }

    /// <summary>
    /// Empty-string defaults keep the fields non-null; RunUpdateFlowAsync rejects empty ones.
    /// </summary>
    private sealed class InstallerInfo
    {
        public string LatestVersion { get; set; } = "";
        public string Url { get; set; } = "";
        public string Sha256 { get; set; } = "";
    }

    /// <summary>
    /// Returns null when the JSON has no installer object; missing or null fields become empty
    /// strings, while GetString throws for non-string values, and the caller's catch handles that.
    /// </summary>
    private static async Task<InstallerInfo?> LoadInstallerInfoAsync(CancellationToken ct)
    {
        using var http = CreateHttpClient(timeout: TimeSpan.FromSeconds(30));
        http.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 RalsaVexBootstrapper");

        // The ticks value makes each request URL unique, alongside the no-cache header.
        var noCacheUrl = ManifestUrl + "?ts=" + DateTime.UtcNow.Ticks;

        var json = await http.GetStringAsync(noCacheUrl, ct);

        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        if (!root.TryGetProperty("installer", out var installer))
            return null;

        var latestVersion = installer.TryGetProperty("latestVersion", out var lv) ? lv.GetString() ?? "" : "";
        var url = installer.TryGetProperty("url", out var u) ? u.GetString() ?? "" : "";
        var sha = installer.TryGetProperty("sha256", out var s) ? s.GetString() ?? "" : "";

        // Example: url .../setup.exe and version 2.1 give .../setup.exe?v=2.1; if url already has
        // a query, &v=2.1 is appended instead. An empty version leaves the url unchanged.
        var finalUrl = url;
        if (!string.IsNullOrWhiteSpace(latestVersion))
            finalUrl = url + (url.Contains("?") ? "&" : "?") + "v=" + latestVersion;

        return new InstallerInfo
        {
            LatestVersion = latestVersion,
            Url = finalUrl,
            Sha256 = sha
        };
    }

    /// <summary>
    /// Hashes the file as a stream, so a large installer is not loaded into memory; the result is
    /// lowercase hex.
    /// </summary>
    private static string ComputeSha256Hex(string filePath)
    {
        using var sha = SHA256.Create();
        using var fs = File.OpenRead(filePath);
        var hash = sha.ComputeHash(fs);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Replaces dest by deleting it and moving source over it, retrying on IOException such as a
    /// file still locked by another process.
    /// </summary>
    private static void ReplaceFileWithRetry(string source, string dest)
    {
        // Five attempts in all: failures of the first four sleep 100, 250, 500 and 1000 ms, and
        // the filter lets the fifth failure propagate. Exceptions other than IOException, such as
        // UnauthorizedAccessException, propagate on the first attempt.
        var delays = new[] { 100, 250, 500, 1000, 1500 };

        for (int attempt = 0; attempt < delays.Length; attempt++)
        {
            try
            {
                if (File.Exists(dest))
                {
                    // Clearing attributes first lets Delete succeed on a read-only file; a failure
                    // here is ignored and left to Delete.
                    try { File.SetAttributes(dest, FileAttributes.Normal); } catch { }
                    File.Delete(dest);
                }

                File.Move(source, dest);
                return;
            }
            catch (IOException) when (attempt < delays.Length - 1)
            {
                Thread.Sleep(delays[attempt]);
            }
        }

        if (File.Exists(dest))
        {
            try { File.SetAttributes(dest, FileAttributes.Normal); } catch { }
            File.Delete(dest);
        }

        File.Move(source, dest);
    }

    internal static HttpClient CreateHttpClient(TimeSpan? timeout = null)
    {
        // With disposeHandler false, each short-lived client can be disposed without disposing the
        // shared handler that later clients still use.
        var client = new HttpClient(SharedSslHandler, disposeHandler: false);
        if (timeout.HasValue)
            client.Timeout = timeout.Value;
        return client;
    }

    /// <summary>
    /// Divides by 1024 until the value is under 1024 or the units run out; 1,572,864 bytes becomes
    /// 1536 KB, then 1.5 MB, printed as 1.5 MB.
    /// </summary>
    private static string FormatSize(double bytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        double v = bytes;
        int i = 0;
        while (v >= 1024 && i < units.Length - 1)
        {
            v /= 1024;
            i++;
        }
        return $"{v:0.0} {units[i]}";
    }

    /// <summary>
    /// 3725 s gives 1h 2m 5s, 90 s gives 1m 30s and 42 s gives 42s; hours use TotalHours, so
    /// durations over a day are not wrapped.
    /// </summary>
    private static string FormatTime(TimeSpan ts)
    {
        if (ts.TotalHours >= 1)
            return $"{(int)ts.TotalHours}h {ts.Minutes}m {ts.Seconds}s";
        if (ts.TotalMinutes >= 1)
            return $"{ts.Minutes}m {ts.Seconds}s";
        return $"{Math.Max(0, ts.Seconds)}s";
    }
}
