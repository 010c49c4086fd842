/*
 * Lets a user pick an offline username and then either install the game or launch the installed
 * copy. Installing downloads a zip from a server set by an environment variable, checks it against
 * a SHA-256 value the server publishes, wipes the install folder and extracts the zip there.
 * Launching builds the game process through CmlLib with the saved RAM limit. On load, the
 * username, RAM setting and installed version are read from small text files, and the server's
 * latest version is fetched to label the update button. Install and launch share the _isBusy flag
 * set by SetBusyState, which blocks re-entry and manual closing. Worker-thread code reaches
 * controls through Invoke, and failures go to a size-rotated log.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using CmlLib.Core;
using CmlLib.Core.Auth;
using CmlLib.Core.ProcessBuilder;
using CmlLib.Core.VersionLoader;
using AutoUpdaterDotNET;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Microsoft.VisualBasic.Devices;
using JalroZa.Properties;

namespace JalroZa;

/// <summary>
/// Main window for the TalleTec Minecraft Launcher.
/// Handles installing Minecraft and launching it using a saved local version ID.
/// </summary>
public class LauncherForm : Form
{
    // ─────────────────────────────────────────────────────────────────────────
    // Static compiled regex instances (avoids re-compilation on each call)
    // ─────────────────────────────────────────────────────────────────────────
    private static readonly Regex UsernameRegex = new(UsernamePattern, RegexOptions.Compiled);
    /// <summary>
    /// Matches any single character outside ASCII letters, digits and underscore. It is used to
    /// strip such characters from typed, pasted and loaded usernames. UsernameRegex is the strict
    /// check: the whole string must come from that set and hold at least one character.
    /// </summary>
    private static readonly Regex InvalidCharRegex = new(@"[^a-zA-Z0-9_]", RegexOptions.Compiled);

    /// <summary>
    /// The shared client has no overall timeout, so a large download is never cut off by the client
    /// itself. Each request instead carries its own CancellationTokenSource: for the checksum and
    /// latest-version calls, for the zip's response headers, and for each read of the zip stream.
    /// </summary>
    private static readonly HttpClient _http = new()
    {
        Timeout = Timeout.InfiniteTimeSpan
    };

    // ─────────────────────────────────────────────────────────────────────────
    // Constants
    // ─────────────────────────────────────────────────────────────────────────
    private const int DefaultRamMb = 4096;
    /// <summary>
    /// Allowed range for the value in ram.txt. A value outside it is replaced by DefaultRamMb and
    /// written back to the file.
    /// </summary>
    private const int MinRamMb = 512;
    private const int MaxRamMb = 32768;
    /// <summary>
    /// Pause between starting the game process and exiting the launcher.
    /// </summary>
    private const int PostLaunchDelayMs = 1500;
    /// <summary>
    /// Cancels BuildProcessAsync if building the game process takes longer than this.
    /// </summary>
    private const int LaunchTimeoutMs = 30000;   // 30 seconds
    /// <summary>
    /// Used as the whole timeout for small requests, but as a stall timeout for the zip download:
    /// it limits the wait for headers and for each single read, not the total download time.
    /// </summary>
    private const int SmallRequestTimeoutSeconds = 30;
    /// <summary>
    /// Anchored pattern that needs at least one character. The 3–16 length rule is checked
    /// separately in ValidateUsername.
    /// </summary>
    private const string UsernamePattern = @"^[a-zA-Z0-9_]+$";
    /// <summary>
    /// Read once when the type is initialised, so changing the environment variable after start has
    /// no effect. Every endpoint below is built by appending a path to this base.
    /// </summary>
    private static readonly string ServerUrl = Environment.GetEnvironmentVariable("JALROZA_SERVER_URL") ?? "https://mc-server.example";
    private static readonly string MinecraftZipUrl = ServerUrl + "/dl/minecraft.zip";
    private static readonly string AppUpdateUrl = ServerUrl + "/api/app/update.xml";
    /// <summary>
    /// Plain-text file. Its trimmed content is compared with the installed version to choose
    /// between Update and Reinstall.
    /// </summary>
    private static readonly string LatestVersionUrl = ServerUrl + "/api/app/LatestMinecraftVersion.txt";
    /// <summary>
    /// Only the first whitespace-separated token of this file is used as the expected hash; see
    /// FetchRemoteChecksumAsync.
    /// </summary>
    private static readonly string MinecraftChecksumUrl = ServerUrl + "/dl/MinecraftChecksum.txt";
    /// <summary>
    /// Created inside the install folder just before extraction and deleted after it succeeds. If
    /// it is still there, IsInstallIncomplete treats the install as unfinished.
    /// </summary>
    private const string InstallMarkerFile = ".installing";

    // Log rotation: max 2 MB per file, keep 3 backups
    private const long MaxLogSizeBytes = 2 * 1024 * 1024;
    /// <summary>
    /// With 2 MB per file, at most four files exist: the live log plus three backups, about 8 MB in
    /// total.
    /// </summary>
    private const int MaxLogBackups = 3;

    // ─────────────────────────────────────────────────────────────────────────
    // Fields
    // ─────────────────────────────────────────────────────────────────────────
    private readonly MinecraftLauncher _launcher;
    /// <summary>
    /// Game folder layout rooted at _basePath. It is shared by the CmlLib launcher and by
    /// CreateDirs before each launch.
    /// </summary>
    private readonly MinecraftPath _launcherPath;
    /// <summary>
    /// Install folder under the roaming AppData folder. CleanInstallDirectory wipes it completely
    /// on install or reinstall.
    /// </summary>
    private readonly string _basePath;
    /// <summary>
    /// This code only reads this file and never writes it. After a clean, the folder is empty, so
    /// the file can only come back from the extracted zip.
    /// </summary>
    private readonly string _versionFilePath;
    /// <summary>
    /// ram.txt and username.txt live in the launcher's own data folder, not the install folder, so
    /// they survive the wipe done by a reinstall.
    /// </summary>
    private readonly string _ramFilePath;
    private readonly string _usernameFilePath;
    /// <summary>
    /// Fixed name in the system temp folder. A zip left from an earlier run is reused if its
    /// checksum still matches.
    /// </summary>
    private readonly string _tempZipPath;
    private readonly string _installMarkerPath;
    private readonly string _logFilePath;

    /// <summary>
    /// Trimmed content of the version file, or null when the game is not installed. It decides the
    /// Launch/Install label and is the version ID passed to BuildProcessAsync.
    /// </summary>
    private string? _minecraftVersion;
    /// <summary>
    /// Latest version reported by the server. It only labels the update button, fills its tooltip
    /// and appears in the reinstall prompt. It keeps its old value when a later fetch fails.
    /// </summary>
    private string? _latestVersion;     // isolated from _minecraftVersion
    /// <summary>
    /// Set only through SetBusyState. While true, both buttons ignore clicks and OnFormClosing
    /// cancels user-initiated closes.
    /// </summary>
    private bool _isBusy;
    /// <summary>
    /// Stays at the default until LoadRamConfig runs on form load. It is passed as the game's
    /// maximum heap size.
    /// </summary>
    private int _maximumRamMb = DefaultRamMb;
    /// <summary>
    /// Assembly version as text, or null. It is shown in the corner label and appended to the
    /// VersionType sent to the game.
    /// </summary>
    private string? _launcherVersion;

    // ─────────────────────────────────────────────────────────────────────────
    // Controls
    // ─────────────────────────────────────────────────────────────────────────
    private IContainer components;
    private Button btnStart;
    private TextBox usernameInput;
    private Label label2;
    private PictureBox pictureBox2;
    private Label label1;
    private Label LauncherVersion;
    private Label minecraftVersion;
    private Label lblStatus;
    private ProgressBar progressBar;
    private Button btnUpdate;
    private ToolTip toolTipUpdateBtn;
    private Label lblStatusSpeed;
    private Label lblStatusEta;

    // ─────────────────────────────────────────────────────────────────────────
    // Constructor
    // ─────────────────────────────────────────────────────────────────────────
    public LauncherForm()
    {
        // Both folders sit under the user's roaming AppData folder.
        _basePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            ".minecraft_TalleTec");

        string launcherDataPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "JalroZa");

        // Both folders are created before any file access. The log, RAM and username writes later
        // assume these folders exist and do not create them.
        Directory.CreateDirectory(_basePath);
        Directory.CreateDirectory(launcherDataPath);

        _logFilePath = Path.Combine(launcherDataPath, "launcher.log");

        _launcherPath = new MinecraftPath(_basePath);
        _versionFilePath = Path.Combine(_basePath, "selected_version.txt");
        _installMarkerPath = Path.Combine(_basePath, InstallMarkerFile);
        _ramFilePath = Path.Combine(launcherDataPath, "ram.txt");
        _usernameFilePath = Path.Combine(launcherDataPath, "username.txt");
        // Lives outside the install folder, so CleanInstallDirectory does not delete the zip that
        // is about to be extracted.
        _tempZipPath = Path.Combine(Path.GetTempPath(), "TalleTec_minecraft.zip");

        // The default CmlLib parameters are kept, but the version loader is replaced by one that
        // reads version files under the install path, so launches go by the locally installed
        // version ID.
        var parameters = MinecraftLauncherParameters.CreateDefault(_launcherPath);
        parameters.VersionLoader = new LocalJsonVersionLoader(_launcherPath);
        _launcher = new MinecraftLauncher(parameters);

        // Controls and the form icon must exist before the updater setup and label assignments
        // below use them.
        InitializeComponent();

        // AutoUpdater Configuration
        AutoUpdater.Mandatory = true;
        // The updater check starts right away against the update feed. An update is forced and
        // mandatory, runs elevated, is owned by this window, and reports no errors to the user.
        AutoUpdater.UpdateMode = Mode.Forced;
        AutoUpdater.ReportErrors = false;
        AutoUpdater.RunUpdateAsAdmin = true;
        AutoUpdater.SetOwner(this);
        AutoUpdater.TopMost = true;
        AutoUpdater.Icon = Icon?.ToBitmap();
        AutoUpdater.Start(AppUpdateUrl);

        _launcherVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString();

        LauncherVersion.Text = _launcherVersion != null ? $"V{_launcherVersion}" : string.Empty;

        // Runs after InitializeComponent, so it overrides the designer's MaxLength of 30 and
        // matches the 16-character upper bound. MaxLength limits typing only, which is why
        // LoadUsername also truncates.
        usernameInput.MaxLength = 16;
        // Pressing Enter in the username box triggers the start button.
        AcceptButton = btnStart;
    }

    /// <summary>
    /// The order matters. Setting the username fires TextChanged, which enables the start button.
    /// LoadMinecraftVersion sets _minecraftVersion, which FetchLatestVersionAsync needs to decide
    /// whether the update button is shown at all.
    /// </summary>
    private async void LauncherForm_Load(object? sender, EventArgs e)
    {
        LoadUsername();
        LoadRamConfig();
        LoadMinecraftVersion();
        await FetchLatestVersionAsync();
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Event handlers
    // ─────────────────────────────────────────────────────────────────────────
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Block manual close while busy; allow programmatic close (e.g. from auto-updater)
        if (_isBusy && e.CloseReason != CloseReason.ApplicationExitCall)
            e.Cancel = true;

        // Returning early here with Cancel set leaves the form open, for example while an
        // extraction is still running.
        base.OnFormClosing(e);
    }

    /// <summary>
    /// A missing or unfinished install sends the click to installing. A completed install does not
    /// launch by itself; the user clicks again, and that click launches.
    /// </summary>
    private async void btnStart_Click(object? sender, EventArgs e)
    {
        if (_isBusy) return;

        string? username = ValidateUsername();
        if (username is null) return;

        // The username is saved before installing or launching, so it is kept even when the next
        // step fails.
        SaveUsername(username);

        if (IsInstallIncomplete())
        {
            // Never attempt a partial install – delegate entirely to the install path
            if (AbortIfMinecraftRunning("install")) return;
            await InstallMinecraftAsync();
        }
        else
        {
            await LaunchMinecraftAsync(username);
        }
    }

    /// <summary>
    /// Asks first, then checks for a running game, and only then reinstalls. InstallMinecraftAsync
    /// checks for a running game once more itself.
    /// </summary>
    private async void btnUpdate_Click(object? sender, EventArgs e)
    {
        if (_isBusy) return;

        if (!ConfirmReinstall()) return;

        if (AbortIfMinecraftRunning("update/reinstall")) return;

        await InstallMinecraftAsync();
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Install logic
    // ─────────────────────────────────────────────────────────────────────────
    private async Task InstallMinecraftAsync()
    {
        // Re-entrancy / process guard – double-check at method entry
        if (IsMinecraftRunning(_basePath))
        {
            // This check repeats the caller's check because installing deletes the whole install
            // folder.
            MessageBox.Show(
                "Cannot install or update while Minecraft is running. Please close Minecraft and try again.",
                "Operation Blocked", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Showing progress hides the start button. The version label and update button are cleared
        // for the whole install; the finally block restores them.
        SetBusyState(busy: true, showProgress: true);
        minecraftVersion.Text = null;
        RefreshUpdateButton(visible: false);

        try
        {
            // ── Step 1: Download ──────────────────────────────────────────────
            if (!await DownloadMinecraftZipAsync()) return;

            // ── Step 2: Clean ─────────────────────────────────────────────────
            progressBar.Value = 0;
            // Cleaning runs on a pool thread. Its locked-file prompts go through Invoke, and
            // choosing Cancel there raises OperationCanceledException, which the catch below
            // reports as a user cancel.
            lblStatus.Text = "Cleaning up...";
            await Task.Run(CleanInstallDirectory);
            progressBar.Value = 100;

            // ── Step 3a: Write install marker AFTER cleanup ───────────────────
            // The cleanup wipes the install directory, so the marker is written
            // afterwards; an interrupted extraction is then detected on next start.
            File.WriteAllText(_installMarkerPath, DateTime.UtcNow.ToString("O"));

            // ── Step 3b: Extract ──────────────────────────────────────────────
            if (!await Task.Run(() => ExtractZip(_tempZipPath, _basePath))) return;

            // ── Step 3c: Remove marker only after full success ────────────────
            try { File.Delete(_installMarkerPath); }
            catch (Exception markerEx) { Log("Failed to delete install marker: " + markerEx.Message); }

            // ── Step 4: Cleanup ───────────────────────────────────────────────
            CleanupTempFiles();
        }
        catch (OperationCanceledException)
        {
            // Reached only when the user chooses Cancel in a locked-file prompt. A stalled or
            // timed-out download is handled inside DownloadMinecraftZipAsync and returns false
            // instead.
            MessageBox.Show(
                "Installation cancelled by user.",
                "Installation Cancelled", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Installation failed.\n\n" +
                $"Reason: {ex.Message}",
                "Installation Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // Runs on every path, including the early returns after a failed download or
            // extraction. If the marker is still there, or cleaning removed the version file, the
            // window shows "not installed" and offers Install again.
            LoadMinecraftVersion();
            SetBusyState(busy: false, showProgress: false);
            await FetchLatestVersionAsync();
        }
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Helper: SHA256 of a file (async)
    // ─────────────────────────────────────────────────────────────────────────
    private static async Task<string> ComputeFileSha256Async(string filePath)
    {
        // Hashing runs on a pool thread. The result is lowercase hex without dashes; for example,
        // the bytes AB 01 become "ab01". The stream and hasher are disposed after the await.
        using var sha = SHA256.Create();
        using var fs = File.OpenRead(filePath);
        byte[] hash = await Task.Run(() => sha.ComputeHash(fs));
        return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Helper: Fetch remote checksum string (small call → uses its own timeout)
    // ─────────────────────────────────────────────────────────────────────────
    private async Task<string?> FetchRemoteChecksumAsync()
    {
        // With the default completion option, the token covers both the request and buffering the
        // body. A non-success status throws, and callers catch the error and log it.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(SmallRequestTimeoutSeconds));

        string raw = (
            await (await _http.GetAsync(MinecraftChecksumUrl, cts.Token)).EnsureSuccessStatusCode().Content.ReadAsStringAsync()
        ).Trim();

        // For example, "ABC123  minecraft.zip\n" gives "abc123". An empty or all-whitespace body
        // gives null, which callers treat the same as a failed fetch.
        string[] parts = raw.Split([' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
        return parts.Length > 0 ? parts[0].ToLowerInvariant() : null;
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Helper: Download zip (with per-read timeout to detect stalls)
    // ─────────────────────────────────────────────────────────────────────────
    private async Task<bool> DownloadMinecraftZipAsync()
    {
        // ── Early-exit: reuse existing zip if its checksum matches ────────────
        Invoke(() =>
        {
            lblStatus.Text = "Preparing download...";
            lblStatus.Visible = true;
            progressBar.Visible = true;
            lblStatusEta.Visible = false;
            lblStatusSpeed.Visible = false;
            progressBar.Value = 0;
        });
        // A zip left over from earlier is reused only if its hash matches the server's. On a
        // mismatch it is deleted and downloaded again. If the checksum cannot be fetched, the user
        // chooses: Abort returns false, Retry fetches again, and Ignore returns true to extract
        // the unverified zip. True always means the zip is ready to extract.
        if (File.Exists(_tempZipPath))
        {
            Invoke(() => lblStatus.Text = "Found existing zip. Verifying checksum...");

            try
            {
                // The loop repeats only when the user chooses Retry. Every other path returns or
                // breaks.
                while (true)
                {
                    string? remoteCheck = null;
                    try
                    {
                        remoteCheck = await FetchRemoteChecksumAsync();
                    }
                    catch (Exception ex)
                    {
                        Log("Failed to fetch checksum: " + ex.Message);
                    }

                    if (remoteCheck != null)
                    {
                        string localCheck = await ComputeFileSha256Async(_tempZipPath);

                        if (string.Equals(localCheck, remoteCheck, StringComparison.OrdinalIgnoreCase))
                        {
                            Invoke(() =>
                            {
                                lblStatus.Text = "Existing zip verified. Skipping download.";
                                lblStatusEta.Text = string.Empty;
                                lblStatusSpeed.Text = string.Empty;
                                progressBar.Value = 100;
                            });
                            return true;
                        }

                        Log("Existing zip checksum mismatch — re-downloading.");
                        break;
                    }

                    Log("Failed to fetch checksum file from server or file is invalid.");
                    DialogResult result = MessageBox.Show(
                        $"Failed to fetch checksum file or checksum file returned by the server is invalid.",
                        "Invalid Checksum File",
                        MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);

                    switch (result)
                    {
                        case DialogResult.Ignore:
                            return true;
                        case DialogResult.Retry:
                            // Fetch the checksum again
                            continue;
                        default:
                            return false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors here, such as a failure while hashing the local file, fall through: the
                // zip is deleted and a fresh download starts.
                Log($"Could not verify existing zip: {ex.Message}. Will re-download.");
            }

            // If reaches here, the zip is there but does not match, start with fresh file.
            try { File.Delete(_tempZipPath); } catch { /* best-effort */ }
        }

        // Speed and ETA labels appear only for a real download, not when an existing zip is
        // reused.
        lblStatusEta.Visible = true;
        lblStatusSpeed.Visible = true;

        // Used for ETA and Speed calculation
        var sw = Stopwatch.StartNew();
        // Each pass is one full, fresh download attempt. A pass repeats after Retry on a checksum
        // mismatch, which runs to the end of the body, or after Retry on a failed checksum fetch,
        // which uses continue. The stopwatch restarts so speed reflects only the current attempt.
        while (true)
        {
            sw.Restart();
            try
            {
                // Always start a fresh download; remove any file left by a previous attempt
                try { if (File.Exists(_tempZipPath)) File.Delete(_tempZipPath); } catch { /* best-effort */ }
                Invoke(() =>
                {
                    progressBar.Value = 0;
                    lblStatus.Text = "Preparing download...";
                    lblStatusEta.Text = string.Empty;
                    lblStatusSpeed.Text = string.Empty;
                });

                // The shared client never times out: give up if no response headers arrive in time
                using var headersCts = new CancellationTokenSource(TimeSpan.FromSeconds(SmallRequestTimeoutSeconds));
                using HttpResponseMessage response = await _http.GetAsync(MinecraftZipUrl, HttpCompletionOption.ResponseHeadersRead, headersCts.Token);

                // Ensure success status
                response.EnsureSuccessStatusCode();

                // Null when the server sends no length. In that case there is no disk check, no
                // percentage and no speed or ETA, and the bar stays at 0 until it jumps to 100 at
                // the end.
                long? totalBytes = response.Content.Headers.ContentLength;

                // CheckDiskSpace has already shown its message, so the caller just stops.
                if (totalBytes.HasValue && !CheckDiskSpace(totalBytes.Value))
                    return false;

                using (Stream content = await response.Content.ReadAsStreamAsync())
                {
                    // Open in Create mode so any partial/corrupt leftover is replaced
                    const int bufferSize = 65536;
                    // FileMode.Create truncates any leftover file, and FileShare.None keeps other
                    // writers out while the zip is written.
                    using var file = new FileStream(
                        _tempZipPath, FileMode.Create, FileAccess.Write, FileShare.None,
                        bufferSize: bufferSize, useAsync: true);

                    var buffer = new byte[bufferSize];
                    long downloaded = 0;
                    long lastUpdateTimestamp = 0;

                    Invoke(() => lblStatus.Text = "Downloading...");

                    // Per-read timeout: if no data arrives for SmallRequestTimeoutSeconds, abort
                    while (true)
                    {
                        // A new token for each read measures silence since the last chunk, not
                        // total time. A ten-minute download succeeds as long as every read returns
                        // within 30 seconds. Any partial file is deleted at the start of the next
                        // attempt or run.
                        using var readCts = new CancellationTokenSource(
                            TimeSpan.FromSeconds(SmallRequestTimeoutSeconds));

                        int bytesRead;
                        try
                        {
                            bytesRead = await content.ReadAsync(buffer, 0, buffer.Length, readCts.Token);
                        }
                        catch (OperationCanceledException)
                        {
                            MessageBox.Show(
                                $"Download stalled for more than {SmallRequestTimeoutSeconds} seconds. " +
                                "The operation was cancelled.",
                                "Download Timeout", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return false;
                        }

                        // A read of zero bytes means the server has finished sending.
                        if (bytesRead <= 0) break;

                        await file.WriteAsync(buffer, 0, bytesRead);
                        downloaded += bytesRead;

                        if (totalBytes.HasValue)
                        {
                            // Computed in long before dividing, so large files do not overflow.
                            // For example, 50 MB of 200 MB gives 25.
                            int percent = (int)((downloaded * 100) / totalBytes.Value);

                            Invoke(() => progressBar.Value = Math.Max(0, Math.Min(percent, 100)));

                            // Refresh UI about 10 times per second max for smooth ETA/Speed display and minimal UI thread load
                            if (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() > lastUpdateTimestamp + 100 || percent >= 100)
                            {
                                lastUpdateTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

                                // Speed is the average since this attempt began. For example, 50
                                // MB in 10 s gives 5 MB/s, and 150 MB left gives an ETA of 30 s,
                                // shown as "00:00:30".
                                double seconds = sw.Elapsed.TotalSeconds;
                                // Prevent division by zero
                                double speed = seconds > 0 ? downloaded / seconds : 0;

                                double remaining = totalBytes.Value - downloaded;
                                double etaSec = speed > 0 ? remaining / speed : 0;

                                Invoke(() =>
                                {
                                    lblStatus.Text = $"Downloading... {percent}%";
                                    lblStatusEta.Text = $"ETA: {FormatTime(etaSec)}";
                                    lblStatusSpeed.Text = $"{FormatBytes(speed)}/s";
                                });
                            }
                        }
                    }
                }

                // Finalise UI
                Invoke(() =>
                {
                    progressBar.Value = 100;
                    lblStatus.Text = "Download complete. Verifying checksum...";
                });

                // The local hash is computed before the remote value is fetched, so it is ready
                // even if the fetch fails and the user retries.
                string localChecksum = await ComputeFileSha256Async(_tempZipPath);

                string? remoteChecksum = null;
                try
                {
                    remoteChecksum = await FetchRemoteChecksumAsync();
                }
                catch (Exception ex)
                {
                    Log("Failed to fetch checksum: " + ex.Message);
                }

                if (remoteChecksum != null)
                {

                    // Retry on a mismatch leaves the if and reaches the end of the loop body, so
                    // the outer loop starts a fresh download. Cancel returns false.
                    if (!string.Equals(localChecksum, remoteChecksum, StringComparison.OrdinalIgnoreCase))
                    {
                        DialogResult result = MessageBox.Show(
                            $"Downloaded file checksum does not match the expected value...\n\n" +
                            $"Do you want to try downloading again?",
                            "Checksum Mismatch",
                            MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning);

                        if (result != DialogResult.Retry)
                        {
                            return false;
                        }
                    }
                    else
                    {
                        Invoke(() =>
                        {
                            lblStatus.Text = "Download complete. Checksum verified.";
                            lblStatusEta.Text = string.Empty;
                            lblStatusSpeed.Text = string.Empty;
                            lblStatusEta.Visible = false;
                            lblStatusSpeed.Visible = false;
                            progressBar.Value = 100;
                        });
                        return true;
                    }
                }
                else
                {
                    Log("Failed to fetch checksum file from server or file is invalid.");
                    DialogResult result = MessageBox.Show(
                        $"Failed to fetch checksum file or checksum file returned by the server is invalid.",
                        "Invalid Checksum File",
                        MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);

                    // Same three-way choice as for a reused zip, but Retry here downloads the
                    // whole file again, not just the checksum.
                    switch (result)
                    {
                        case DialogResult.Ignore:
                            return true;
                        case DialogResult.Retry:
                            continue;
                        default:
                            return false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches HTTP error statuses, network failures and the header-timeout
                // cancellation. Because that cancellation is caught here, it never reaches
                // InstallMinecraftAsync's cancel handler.
                MessageBox.Show(
                    $"Download failed.\n\nReason: {ex.Message}",
                    "Download Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Helper: Disk space check
    // ─────────────────────────────────────────────────────────────────────────
    private bool CheckDiskSpace(long fileSize)
    {
        // When both paths are on the same drive, twice the zip size must be free; a 1.5 GB zip
        // needs 3 GB. On separate drives, each drive needs the zip size. Any exception while
        // checking lets the download go ahead.
        try
        {
            // Temp and install locations may be on different drives (roaming on pc)
            string? tempRoot = Path.GetPathRoot(_tempZipPath);
            string? installRoot = Path.GetPathRoot(_basePath);

            // The null-forgiving roots mean a null root throws inside the try, and the catch then
            // treats the check as passed.
            var tempDrive = new DriveInfo(tempRoot!);
            var installDrive = new DriveInfo(installRoot!);

            if (string.Equals(tempDrive.Name, installDrive.Name, StringComparison.OrdinalIgnoreCase))
            {
                // Same drive — need room for zip + extracted contents simultaneously
                long required = fileSize * 2;
                long available = tempDrive.AvailableFreeSpace;
                if (available < required)
                {
                    MessageBox.Show(
                        $"Not enough disk space to download and extract.\n\n" +
                        $"Required : {FormatBytes(required)}\n" +
                        $"Available: {FormatBytes(available)}",
                        "Insufficient Disk Space", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
            }
            else
            {
                long tempAvailable = tempDrive.AvailableFreeSpace;
                long installAvailable = installDrive.AvailableFreeSpace;
                if (tempAvailable < fileSize || installAvailable < fileSize)
                {
                    MessageBox.Show(
                        $"Not enough disk space.\n\n" +
                        $"Temp drive  ({tempDrive.Name}) — Required: {FormatBytes(fileSize)}, Available: {FormatBytes(tempAvailable)}\n" +
                        $"Install drive ({installDrive.Name}) — Required: {FormatBytes(fileSize)}, Available: {FormatBytes(installAvailable)}",
                        "Insufficient Disk Space", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
            }
        }
        catch
        {
            // Non-fatal: disk check failed (e.g. UNC path) — proceed anyway
        }

        return true;
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Helper: Zip extraction (safe overwrite)
    // ─────────────────────────────────────────────────────────────────────────
    private bool ExtractZip(string zipFile, string destination)
    {
        try
        {
            // Runs on a pool thread, so every control update goes through Invoke. Progress stays
            // at 50 for the whole extraction, with no per-entry updates.
            Invoke(() =>
            {
                lblStatus.Text = "Extracting... please wait";
                progressBar.Value = 50;
            });

            using (ZipArchive zip = ZipFile.OpenRead(zipFile))
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    // Each entry's path is resolved in full and must stay under the destination.
                    // An entry such as "../x" resolves outside it, so an IOException stops the
                    // extraction.
                    string target = Path.GetFullPath(Path.Combine(destination, entry.FullName));
                    if (!target.StartsWith(Path.GetFullPath(destination) + Path.DirectorySeparatorChar))
                        throw new IOException($"Entry {entry.FullName} lies outside the destination.");
                    // An entry with an empty Name is a folder entry and only creates that folder.
                    // For a file, its parent folder is created first, then the file is written,
                    // replacing any existing one.
                    Directory.CreateDirectory(entry.Name.Length == 0 ? target : Path.GetDirectoryName(target)!);
                    if (entry.Name.Length > 0) entry.ExtractToFile(target, overwrite: true);
                }

            Invoke(() =>
            {
                lblStatus.Text = "Extraction complete!";
                progressBar.Value = 100;
            });
            return true;
        }
        catch (Exception ex)
        {
            // The temp zip is deleted so the next install downloads again. The install marker
            // stays, so the next start still offers Install. This runs off the UI thread, so
            // CleanupTempFiles skips its status text here.
            CleanupTempFiles();
            MessageBox.Show(
                "Extract failed.\n\n" +
                $"Reason: {ex.Message}",
                "Extract Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Helper: Detect incomplete / partial install
    // Uses a positive signal – requires the version file to exist AND contain
    // a valid non-whitespace version string. Never deletes anything.
    // ─────────────────────────────────────────────────────────────────────────
    private bool IsInstallIncomplete()
    {
        // If the install marker file exists, an install was interrupted
        if (File.Exists(_installMarkerPath)) return true;

        // Positive signal: version file must exist and contain a non-empty value
        if (!File.Exists(_versionFilePath)) return true;

        // An unreadable version file counts as incomplete, just like a missing one. A file holding
        // only spaces or line breaks also counts as incomplete.
        if (!TryReadAllText(_versionFilePath, out string? content)) return true;
        return string.IsNullOrWhiteSpace(content);
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Helper: Clean install directory
    // ─────────────────────────────────────────────────────────────────────────
    private void CleanInstallDirectory()
    {
        // Trailing separators are trimmed so GetFileName returns the last folder name, not an
        // empty string.
        string fullPath = Path.GetFullPath(_basePath)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        // Guard: deletion goes ahead only when the resolved folder's own name is exactly the
        // expected install folder name.
        if (!string.Equals(Path.GetFileName(fullPath), ".minecraft_TalleTec", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Refusing to delete unexpected directory.");

        if (!Directory.Exists(fullPath))
        {
            // Directory doesn't exist yet (new install) – create it and return early.
            Directory.CreateDirectory(fullPath);
            return;
        }

        // Enumerate contents up front so we know exactly what needs deleting
        string[] files;
        string[] subdirs;
        try
        {
            // Both lists are taken up front with AllDirectories. If listing fails at any level,
            // the fallback below deletes the whole tree instead.
            files = Directory.GetFiles(fullPath, "*", SearchOption.AllDirectories);
            subdirs = Directory.GetDirectories(fullPath, "*", SearchOption.AllDirectories);
        }
        catch
        {
            // Fallback: if we can't enumerate (permissions), try to delete the whole tree
            try { Directory.Delete(fullPath, recursive: true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Each pass asks the user, then tries one recursive delete. After five prompts
                // without success, it throws an IOException. Cancel throws
                // OperationCanceledException. The MessageBox result comes back from the UI thread
                // through the captured variable.
                for (int i = 0; Directory.Exists(fullPath); i++)
                {
                    if (i == 5)
                        throw new IOException("Failed to delete install directory after multiple retries.");

                    DialogResult result = DialogResult.Cancel;
                    Invoke(() => result = MessageBox.Show(
                        "Please close Minecraft and any other programs that might be using files in the install directory.\n\n" +
                        "Click Retry to try again or Cancel to abort.",
                        "Files Locked - Close Game", MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning));
                    if (result == DialogResult.Cancel) throw new OperationCanceledException("User cancelled cleanup.");
                    try { Directory.Delete(fullPath, recursive: true); } catch { /* swallow */ }
                }
            }
            Directory.CreateDirectory(fullPath);
            return;
        }

        // Files and folders count toward the same total, so the bar covers both phases.
        int total = files.Length + subdirs.Length;
        int completed = 0;
        long updateTimestamp = 0;

        // ── Phase 1: Delete files ─────────────────────────────────────────────
        foreach (string file in files)
        {
            bool deleted = false;
            while (!deleted)
            {
                try
                {
                    // The read-only attribute is cleared first, since File.Delete fails on
                    // read-only files.
                    File.SetAttributes(file, FileAttributes.Normal);
                    File.Delete(file);
                    deleted = true;
                }
                catch (Exception fileEx) when (fileEx is IOException or UnauthorizedAccessException)
                {
                    // A locked file repeats this prompt until it is deleted or the user cancels;
                    // there is no retry limit. Any other kind of error skips the file.
                    DialogResult result = DialogResult.Cancel;
                    Invoke(() => result = MessageBox.Show(
                        "Please close Minecraft and any other programs that might be using files in the install directory.\n\n" +
                        "Click Retry to try again or Cancel to abort.",
                        "Files Locked - Close Game", MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning));
                    if (result == DialogResult.Cancel) throw new OperationCanceledException("User cancelled cleanup.");
                }
                catch
                {
                    // Other errors on a single file should not stop the cleanup
                    deleted = true;
                }
            }

            completed++;
            UpdateCleanupProgress(total, completed, ref updateTimestamp);
        }

        // ── Phase 2: Remove directories (deepest first) ───────────────────────
        // Sort by path length descending so child dirs are removed before parents
        Array.Sort(subdirs, (a, b) => b.Length.CompareTo(a.Length));

        // Sorted by path length, longest first, so children always come before their parents. A
        // non-recursive delete fails on a folder that is not empty, which triggers the prompt.
        // After Retry, only one more attempt is made and its result is ignored; leftovers go in
        // the final recursive delete.
        foreach (string dir in subdirs)
        {
            try
            {
                if (Directory.Exists(dir))
                    Directory.Delete(dir, recursive: false);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                DialogResult result = DialogResult.Cancel;
                Invoke(() => result = MessageBox.Show(
                    "Please close Minecraft and any other programs that might be using files in the install directory.\n\n" +
                    "Click Retry to try again or Cancel to abort.",
                    "Files Locked - Close Game", MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning));
                if (result == DialogResult.Cancel) throw new OperationCanceledException("User cancelled cleanup.");
                try { Directory.Delete(dir, recursive: false); } catch { /* swallow */ }
            }
            catch
            {
                // Non-fatal for individual directories
            }

            completed++;
            UpdateCleanupProgress(total, completed, ref updateTimestamp);
        }

        // ── Phase 3: Remove the root directory and recreate it empty ──────────
        try { Directory.Delete(fullPath, recursive: true); } catch { /* swallow */ }
        // CreateDirectory works whether or not the recursive delete above removed the root, so the
        // install folder exists after the call.
        Directory.CreateDirectory(fullPath);
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Helper: Update cleanup progress bar (throttled to ~10 fps)
    // ─────────────────────────────────────────────────────────────────────────
    private void UpdateCleanupProgress(int total, int completed, ref long updateTimestamp)
    {
        // For example, 37 of 200 gives 18%. A total of zero gives 100. updateTimestamp is passed
        // by reference, so the 100 ms throttle carries across calls.
        int percent = total > 0 ? completed * 100 / total : 100;
        long currentTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        // Only invoke UI updates when 100ms elapsed or cleanup is finished
        if (currentTimestamp > updateTimestamp + 100 || percent >= 100)
        {
            updateTimestamp = currentTimestamp;
            Invoke(() =>
            {
                progressBar.Value = Math.Max(0, Math.Min(percent, 100));
                lblStatus.Text = $"Cleaning up... {percent}%";
            });
        }
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Launch logic
    // ─────────────────────────────────────────────────────────────────────────
    private async Task LaunchMinecraftAsync(string username)
    {
        // Null whenever LoadMinecraftVersion found the install missing, unfinished or unreadable.
        if (_minecraftVersion is null)
        {
            MessageBox.Show(
                "No Minecraft version is selected. Please install Minecraft first.",
                "Version Not Found", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Process guard – prevent running two instances simultaneously
        if (IsMinecraftRunning(_basePath))
        {
            MessageBox.Show(
                "Minecraft is already running. Please close other instances before launching.",
                "Already Running", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Busy without progress keeps the start button visible with the text "Please wait...".
        SetBusyState(busy: true, showProgress: false);

        try
        {
            // Makes sure the folder layout and a minimal profiles file exist before CmlLib builds
            // the process.
            _launcherPath.CreateDirs();
            EnsureLauncherProfiles();

            // Wrap BuildProcessAsync in a hard timeout
            using var cts = new CancellationTokenSource(LaunchTimeoutMs);

            // The session is an offline one built from the username alone, with no account
            // sign-in. The server address and port ask the game to join that server on start.
            // VersionType is the fixed prefix plus the launcher version when known. The token
            // covers only building the process, not the game run.
            using var process = await _launcher.BuildProcessAsync(
                _minecraftVersion,
                new MLaunchOption
                {
                    Session = MSession.CreateOfflineSession(username),
                    MaximumRamMb = _maximumRamMb,
                    ServerIp = "play.mc-server.example",
                    ServerPort = 25565,
                    VersionType = $"TalleTec{(_launcherVersion != null ? $" {_launcherVersion}" : string.Empty)}"
                },
                cts.Token);

            // Verify the process actually started
            if (!process.Start())
                throw new InvalidOperationException(
                    "The Minecraft process failed to start. " +
                    "This may be caused by an incorrect executable path or insufficient permissions.");

            // Brief delay before exiting; only the launcher is closed here,
            // the game process keeps running independently.
            await Task.Delay(PostLaunchDelayMs);
            // Exiting through Application.Exit closes with CloseReason.ApplicationExitCall, which
            // OnFormClosing allows even though _isBusy is still true. The game process keeps
            // running.
            Application.Exit();
        }
        catch (OperationCanceledException)
        {
            // Reached when BuildProcessAsync is cancelled by the launch timeout.
            MessageBox.Show(
                $"Launch timed out after {LaunchTimeoutMs / 1000} seconds.\n\n" +
                "The version files may be missing or corrupted.\n\n" +
                $"Version path: {_launcherPath.BasePath}",
                "Launch Timeout", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        catch (Exception ex)
        {
            // Missing-file errors get an extra hint with the version ID and install path.
            string detail = ex is FileNotFoundException or DirectoryNotFoundException
                ? $"\n\nMake sure version \"{_minecraftVersion}\" is installed in:\n{_launcherPath.BasePath}"
                : string.Empty;

            MessageBox.Show(
                "Failed to launch Minecraft.\n\n" +
                $"Reason: {ex.Message}{detail}",
                "Launch Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // Skip if disposed (the happy path calls Application.Exit()).
            if (!IsDisposed)
                SetBusyState(busy: false, showProgress: false);
        }
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Username input
    // ─────────────────────────────────────────────────────────────────────────
    private void usernameInput_TextChanged(object? sender, EventArgs e)
    {
        // Pasted or set text can contain characters KeyPress never saw. They are stripped, and the
        // caret is moved to its matching place. For example, "ab-c" with the caret at 3 becomes
        // "abc" with the caret at 2. The handler is detached while Text is set so the change does
        // not call this handler again.
        string original = usernameInput.Text;
        string filtered = InvalidCharRegex.Replace(original, "");

        if (original != filtered)
        {
            int filteredCaret = CalcFilteredCaret(original, usernameInput.SelectionStart);
            usernameInput.TextChanged -= usernameInput_TextChanged;
            try
            {
                usernameInput.Text = filtered;
                usernameInput.SelectionStart = Math.Max(0, Math.Min(filteredCaret, filtered.Length));
            }
            finally
            {
                usernameInput.TextChanged += usernameInput_TextChanged;
            }
        }

        // Start is enabled only for 3 to 16 characters while idle. SetBusyState applies the same
        // rule.
        btnStart.Enabled = !_isBusy && usernameInput.Text.Length is >= 3 and <= 16;
        btnUpdate.Enabled = !_isBusy && btnUpdate.Visible;
    }

    // "KeyPress" doesn't differentiate Control/Meta/other modifier combos so
    // shortcuts like ctrl+key or cmd+key are never blocked here — paste is
    // handled and sanitized by TextChanged.
    private void usernameInput_KeyPress(object? sender, KeyPressEventArgs e)
    {
        // char.IsLetterOrDigit also accepts non-ASCII letters. Those pass here and are then
        // removed by InvalidCharRegex in TextChanged.
        char c = e.KeyChar;
        // Allow control keys (like Backspace) and only alphanumeric + underscore
        if (!char.IsLetterOrDigit(c) && c != '_' && c != '\b')
            e.Handled = true;
    }

    private string? ValidateUsername()
    {
        // The checks run in order: blank, then characters, then length. The first failing check
        // shows its message and returns null; for example, "ab" fails only on length.
        string username = usernameInput.Text.Trim();

        if (string.IsNullOrWhiteSpace(username))
        {
            MessageBox.Show(
                "Please enter a username before launching.",
                "Username Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return null;
        }

        if (!UsernameRegex.IsMatch(username))
        {
            MessageBox.Show(
                "Invalid username.\n\nOnly letters (a-z, A-Z), numbers (0-9), and underscores (_) are allowed.",
                "Invalid Username", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return null;
        }

        if (username.Length < 3 || username.Length > 16)
        {
            MessageBox.Show(
                "Username must be between 3 and 16 characters long.",
                "Invalid Username Length", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return null;
        }

        return username;
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Version & RAM config
    // ─────────────────────────────────────────────────────────────────────────
    private void LoadMinecraftVersion()
    {
        // First-run guard – do not read the version file if the game was
        // never installed or the install was interrupted.
        if (IsInstallIncomplete())
        {
            // Not installed: the update button is hidden here. On the installed path the button is
            // left alone, because FetchLatestVersionAsync sets it afterwards.
            _minecraftVersion = null;
            minecraftVersion.Text = "Minecraft not installed.";
            btnStart.Text = "Install Minecraft";
            RefreshUpdateButton(visible: false);
            return;
        }

        // Read directly from the known version file; a failure here leaves
        // _latestVersion untouched.
        if (!TryReadAllText(_versionFilePath, out string? rawVersion))
        {
            Log("Failed to read version file: " + _versionFilePath);
            _minecraftVersion = null;
        }
        else
        {
            // A version file holding only whitespace gives null, which is treated as not
            // installed.
            string? trimmed = rawVersion.Trim();
            _minecraftVersion = string.IsNullOrWhiteSpace(trimmed) ? null : trimmed;
        }

        minecraftVersion.Text = _minecraftVersion ?? "Minecraft not installed.";
        btnStart.Text = _minecraftVersion != null ? "Launch" : "Install Minecraft";
    }

    /// <summary>
    /// Total physical memory in bytes, through the VisualBasic ComputerInfo class. Outside Windows,
    /// the value goes through long and back, so a value above long.MaxValue becomes 0.
    /// </summary>
    public static ulong GetTotalRamBytes()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return new ComputerInfo().TotalPhysicalMemory;
        }
        else
        {
            long ramBytes = (long)new ComputerInfo().TotalPhysicalMemory;
            if (ramBytes >= 0)
            {
                return (ulong)ramBytes;
            }
            return 0;
        }
    }

    private void LoadRamConfig()
    {
        // First run: the default is written out so the user has a file to edit.
        if (!File.Exists(_ramFilePath))
        {
            _maximumRamMb = DefaultRamMb;
            File.WriteAllText(_ramFilePath, DefaultRamMb.ToString());
            return;
        }

        if (!TryReadAllText(_ramFilePath, out string? raw))
        {
            Log("Failed to read RAM config: " + _ramFilePath);
            ResetRamToDefault("Could not read ram.txt");
            return;
        }

        string trimmed = raw.Trim();

        // Parsed a second time only to choose the message. For example, "abc" gets "not a valid
        // number", while "64000" gets "out of the allowed range".
        if (!int.TryParse(trimmed, out int parsedRam) ||
            parsedRam < MinRamMb || parsedRam > MaxRamMb)
        {
            // Distinguish between an invalid value and a valid-but-out-of-range number
            // so the user's error message is accurate.
            string reason = int.TryParse(trimmed, out _)
                ? $"The RAM value {trimmed} MB in ram.txt is out of the allowed range ({MinRamMb}–{MaxRamMb} MB)."
                : $"The value \"{trimmed}\" in ram.txt is not a valid number.";
            ResetRamToDefault(reason);
            return;
        }

        // GetTotalRamBytes() returns bytes; convert to MB for comparison.
        ulong totalRamMb = GetTotalRamBytes() / (1024UL * 1024UL);
        // Capped at 80% of physical memory, and the cap is not written back to ram.txt. For
        // example, with 8192 MB of RAM and 8000 in the file, the limit becomes 6553 MB. If the
        // total reads as 0, the cap becomes 0 and is raised to MinRamMb, giving 512.
        if (parsedRam > totalRamMb * 0.8)
        {
            int maxSafeMb = (int)(totalRamMb * 0.8);
            _maximumRamMb = Math.Max(MinRamMb, Math.Min(maxSafeMb, MaxRamMb));
        }
        else
        {
            _maximumRamMb = Math.Max(MinRamMb, Math.Min(parsedRam, MaxRamMb));
        }
    }

    private void ResetRamToDefault(string reason)
    {
        // The field and the file are both reset before the user is told, so the next start reads a
        // valid value.
        _maximumRamMb = DefaultRamMb;
        File.WriteAllText(_ramFilePath, DefaultRamMb.ToString());
        MessageBox.Show(
            $"{reason}\n\nRAM has been reset to the default: {DefaultRamMb} MB.\n\n" +
            $"You can change it by editing:\n{_ramFilePath}",
            "RAM Config Reset", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Username persistence
    // ─────────────────────────────────────────────────────────────────────────
    private void LoadUsername()
    {
        // A missing file is normal on first run and leaves the box empty.
        if (!File.Exists(_usernameFilePath)) return;

        if (!TryReadAllText(_usernameFilePath, out string? raw))
        {
            Log("Failed to read username file: " + _usernameFilePath);
            return;
        }

        string saved = raw.Trim();
        if (string.IsNullOrWhiteSpace(saved)) return;

        // Re-validate against the same regex used in input and input save
        string sanitized = InvalidCharRegex.Replace(saved, "");
        // MaxLength limits only typing, so text set from code is truncated here to the same
        // 16-character bound.
        if (sanitized.Length > 16)
            sanitized = sanitized[..16]; // Truncate to max length if somehow longer
        // A saved name shorter than three characters after stripping is dropped. Setting Text
        // fires TextChanged, which enables the start button for valid names.
        usernameInput.Text = sanitized.Length >= 3 ? sanitized : string.Empty;
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Logging
    // ─────────────────────────────────────────────────────────────────────────
    private void Log(string message)
    {
        try
        {
            // Rotation happens before appending, so the line goes into a fresh file once the old
            // one reached the size limit. Timestamps are UTC in round-trip ISO 8601 format.
            RotateLogIfNeeded();
            string line = $"[{DateTime.UtcNow:O}] {message}{Environment.NewLine}";
            File.AppendAllText(_logFilePath, line);
        }
        catch
        {
            // Logging is best-effort; never crash the app for a logging failure
        }
    }

    // Rotates the log file when it exceeds MaxLogSizeBytes.
    // Keeps launcher.log, launcher.log.1, .2, .3 (oldest -> deleted first).
    private void RotateLogIfNeeded()
    {
        // Nothing rotates until the live log reaches 2 MB. Below that, it keeps growing.
        if (!File.Exists(_logFilePath)) return;

        var info = new FileInfo(_logFilePath);
        if (info.Length < MaxLogSizeBytes) return;

        // Shift backups: .3 → deleted, .2 → .3, .1 → .2, current → .1
        for (int i = MaxLogBackups; i >= 1; i--)
        {
            // Working from the highest number down, each backup is freed before the next one moves
            // into it. At i=3, .3 is deleted and .2 becomes .3; at i=2, .1 becomes .2; at i=1, the
            // live log becomes .1. The next append then creates a new live log.
            string dest = $"{_logFilePath}.{i}";
            string src = i == 1 ? _logFilePath : $"{_logFilePath}.{i - 1}";
            if (File.Exists(dest)) File.Delete(dest);
            if (File.Exists(src)) File.Move(src, dest);
        }
    }

    private void SaveUsername(string username)
    {
        try
        {
            // A failed save only warns; the install or launch that follows still runs.
            File.WriteAllText(_usernameFilePath, username);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Could not save username.\n\n" +
                $"Reason: {ex.Message}",
                "Save Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    // ─────────────────────────────────────────────────────────────────────────
    // UI state
    // ─────────────────────────────────────────────────────────────────────────
    private void SetBusyState(bool busy, bool showProgress)
    {
        // Central switch for the busy state. Install calls it with progress, which hides Start and
        // shows the bar and labels. Launch calls it without progress, which keeps Start visible as
        // "Please wait...".
        _isBusy = busy;

        usernameInput.Enabled = !busy;
        btnStart.Enabled = !busy && usernameInput.Text.Length is >= 3 and <= 16;
        btnUpdate.Enabled = !busy && btnUpdate.Visible;

        // When idle, the label follows _minecraftVersion, so it reads Launch only when a version
        // was loaded.
        btnStart.Text = busy && !showProgress
            ? "Please wait..."
            : _minecraftVersion != null ? "Launch" : "Install Minecraft";

        // Hide the start button while the progress UI is shown.
        btnStart.Visible = !showProgress;
        lblStatus.Visible = showProgress;
        lblStatusEta.Visible = showProgress;
        lblStatusSpeed.Visible = showProgress;
        progressBar.Visible = showProgress;

        // Hidden status labels are reset to placeholders, and the bar to 0, so the next progress
        // run starts clean.
        if (!showProgress)
        {
            lblStatus.Text = "loading...";
            lblStatusEta.Text = "loading...";
            lblStatusSpeed.Text = "loading...";
            lblStatusEta.Visible = false;
            lblStatusSpeed.Visible = false;
            progressBar.Value = 0;
        }
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Version & update button
    // ─────────────────────────────────────────────────────────────────────────
    private void RefreshUpdateButton(bool visible)
    {
        // The button can only be enabled while it is visible and the launcher is idle. Hiding it
        // skips the label and tooltip update.
        btnUpdate.Visible = visible;
        btnUpdate.Enabled = visible && !_isBusy;

        if (!visible) return;

        // Compare _latestVersion against _minecraftVersion (never the reverse).
        bool updateAvailable = _latestVersion is not null && _minecraftVersion != _latestVersion;
        // Uses an exact string comparison. "1.20.1" installed with "1.20.2" as latest gives
        // Update; equal strings or an unknown latest give Reinstall.
        btnUpdate.Text = updateAvailable ? "Update" : "Reinstall";

        // The tooltip shows the server's latest version when known, and is cleared otherwise.
        if (_latestVersion is not null)
            toolTipUpdateBtn.SetToolTip(btnUpdate, _latestVersion);
        else
            toolTipUpdateBtn.SetToolTip(btnUpdate, null!);
    }

    /// <summary>
    /// The button stays hidden while the game is not installed. Otherwise it shows a disabled
    /// "loading..." state until the fetch finishes.
    /// </summary>
    private async Task FetchLatestVersionAsync()
    {
        // Show the button with placeholder state while the fetch is in flight,
        // so the user sees feedback rather than a hidden button.
        btnUpdate.Visible = _minecraftVersion != null;
        btnUpdate.Enabled = false;
        btnUpdate.Text = "loading...";
        toolTipUpdateBtn.SetToolTip(btnUpdate, null!);

        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(SmallRequestTimeoutSeconds));

            // The token covers the whole request and body. An empty body gives an empty string
            // rather than null, which then differs from any installed version and shows Update.
            _latestVersion = (await (await _http.GetAsync(LatestVersionUrl, cts.Token)).EnsureSuccessStatusCode().Content.ReadAsStringAsync()).Trim();
            RefreshUpdateButton(visible: _minecraftVersion != null);
        }
        catch (Exception ex)
        {
            // On failure, the button is hidden and _latestVersion keeps whatever an earlier fetch
            // stored.
            Log("Failed to fetch latest version: " + ex.Message);
            RefreshUpdateButton(visible: false);
        }
    }

    private bool ConfirmReinstall()
    {
        string versionSuffix = _latestVersion != null ? $" ({_latestVersion})" : "";

        // The default button is No, so pressing Enter does not start a wipe.
        DialogResult result = MessageBox.Show(
            $"This will delete all current Minecraft files and download the latest available version{versionSuffix}.\n\n" +
            "All game data including offline worlds and settings will be lost!\n\n" +
            "Are you sure?",
            "Confirm Reinstall",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2);
        return result == DialogResult.Yes;
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Helpers
    // ─────────────────────────────────────────────────────────────────────────
    private void EnsureLauncherProfiles()
    {
        // A minimal profiles file is written only if none exists, and an existing one is never
        // changed.
        string profilesPath = Path.Combine(_basePath, "launcher_profiles.json");
        if (!File.Exists(profilesPath))
            File.WriteAllText(profilesPath, "{\"profiles\":{}}");
    }

    /// <summary>
    /// Deletes the temp zip. The local SetStatus writes to controls only when already on the UI
    /// thread. From the worker thread in ExtractZip, the status text is skipped but the file is
    /// still deleted.
    /// </summary>
    private void CleanupTempFiles()
    {
        // Only touch UI controls when already on the UI thread
        void SetStatus(string text, int? progress)
        {
            if (!lblStatus.InvokeRequired)
            {
                lblStatus.Text = text;
                if (progress.HasValue)
                    progressBar.Value = progress.Value;
            }
        }

        SetStatus("Cleaning up temporary files...", 0);

        try
        {
            if (File.Exists(_tempZipPath)) File.Delete(_tempZipPath);
            SetStatus("Temporary files removed.", 100);
        }
        catch (Exception ex)
        {
            Log("Failed to remove temporary zip file: " + ex.Message);
            SetStatus("Could not remove temporary zip file.", null);
        }
    }

    /// <summary>
    /// NotNullWhen(true) lets callers use the content without a null check after a true result. Any
    /// read error gives false.
    /// </summary>
    private static bool TryReadAllText(string path, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out string? content)
    {
        try { content = File.ReadAllText(path); return true; }
        catch { content = null; return false; }
    }

    /// <summary>
    /// Maps a caret position in the original (unfiltered) text to the equivalent
    /// position after removing invalid characters, so the caret doesn't jump to the end.
    /// </summary>
    private static int CalcFilteredCaret(string original, int oldCaret)
    {
        // Counts the kept characters before the old caret. For example, "a-b_" with the caret at 3
        // keeps 'a' and 'b' and returns 2. A caret at the end returns the count of all kept
        // characters.
        int filteredPos = 0;
        for (int i = 0; i < original.Length; i++)
        {
            if (i == oldCaret) return filteredPos;
            char ch = original[i];
            if (char.IsLetterOrDigit(ch) || ch == '_') filteredPos++;
        }
        return filteredPos;
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Utilities: format bytes and seconds
    // ─────────────────────────────────────────────────────────────────────────
    private static string FormatBytes(double bytes)
    {
        // Divides by 1024 until below 1024 or at GB. For example, 1536 gives "1.5 KB" and 5242880
        // gives "5 MB". Values of 1024 GB and more stay in GB.
        string[] units = { "B", "KB", "MB", "GB" };
        int unit = 0;
        while (bytes >= 1024 && unit < units.Length - 1)
        {
            bytes /= 1024;
            unit++;
        }
        return $"{bytes:0.##} {units[unit]}";
    }

    private static string FormatTime(double seconds)
    {
        // Hours come from TotalHours, so values past a day keep counting. For example, 90061 s
        // gives "25:01:01", and 0 gives "00:00:00".
        TimeSpan ts = TimeSpan.FromSeconds(seconds);
        return $"{(int)ts.TotalHours:D2}:{ts.Minutes:D2}:{ts.Seconds:D2}";
    }

    /// <summary>
    /// Best-effort check whether a Minecraft process was launched from this install directory.
    /// Uses MainModule path when available; falls back to process name matching.
    /// </summary>
    private static bool IsMinecraftRunning(string installPath)
    {
        try
        {
            // Name of the install folder, used below to match the paths of running executables.
            string installFolderName = Path.GetFileName(installPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            string[] processNames = { "java", "javaw", "Minecraft", "MinecraftLauncher" };

            bool found = false;
            // Every process object is disposed through using. Once a match is found, the loop
            // stops.
            foreach (Process proc in Process.GetProcesses())
            {
                using (proc)
                {
                    if (found) break;
                    try
                    {
                        if (!processNames.Contains(proc.ProcessName, StringComparer.OrdinalIgnoreCase))
                            continue;

                        string? exePath = null;
                        // Reading MainModule can throw for processes owned by others or by
                        // elevated processes. The path is then unknown, and only the name check
                        // below applies.
                        try { exePath = proc.MainModule?.FileName; }
                        catch { /* MainModule may require elevated rights: ignore */ }

                        if (!string.IsNullOrEmpty(exePath))
                        {
                            // A java or game process counts when its executable path contains the
                            // install folder's name or full path. A java process elsewhere does
                            // not count. Any process named Minecraft or MinecraftLauncher counts
                            // regardless of path, through the fallback below.
                            if (exePath.IndexOf(installFolderName, StringComparison.OrdinalIgnoreCase) >= 0 ||
                                exePath.IndexOf(installPath, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                found = true;
                                break;
                            }
                        }

                        // Fallback: match launcher process name if we couldn't confirm path
                        if (proc.ProcessName.Equals("Minecraft", StringComparison.OrdinalIgnoreCase) ||
                            proc.ProcessName.Equals("MinecraftLauncher", StringComparison.OrdinalIgnoreCase))
                        {
                            found = true;
                            break;
                        }
                    }
                    catch
                    {
                        // Process may have exited or be inaccessible: skip it
                    }
                }
            }
            // If listing processes fails as a whole, the catch returns true. Detection failure
            // therefore blocks install and launch rather than letting them run.
            return found;
        }
        catch
        {
            // Default to true to avoid concurrent operations when detection fails
            return true;
        }
    }

    // Unified guard for operations that must not run while Minecraft is active.
    private bool AbortIfMinecraftRunning(string operation)
    {
        if (IsMinecraftRunning(_basePath))
        {
            // The first letter is upper-cased for the title; "update/reinstall" gives
            // "Update/reinstall Blocked". Returns true when the caller must stop.
            string title = operation.Length > 0
                ? char.ToUpperInvariant(operation[0]) + operation[1..] + " Blocked"
                : "Operation Blocked";
            MessageBox.Show(
                $"Cannot {operation} while Minecraft is running. Please close Minecraft and try again.",
                title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return true;
        }
        return false;
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Form layout
    // ─────────────────────────────────────────────────────────────────────────
    protected override void Dispose(bool disposing)
    {
        // components holds the tooltip, so disposing it releases the tooltip too.
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the fixed 420×300 window and wires the Click, TextChanged, KeyPress and Load
    /// handlers. Start begins disabled until a valid username is present. The "loading..."
    /// placeholders are replaced once the load handler runs.
    /// </summary>
    private void InitializeComponent()
    {
        components = new Container();
        ComponentResourceManager resources = new ComponentResourceManager(typeof(LauncherForm));
        btnStart = new Button();
        usernameInput = new TextBox();
        label2 = new Label();
        pictureBox2 = new PictureBox();
        label1 = new Label();
        LauncherVersion = new Label();
        minecraftVersion = new Label();
        lblStatus = new Label();
        progressBar = new ProgressBar();
        btnUpdate = new Button();
        toolTipUpdateBtn = new ToolTip(components);
        lblStatusSpeed = new Label();
        lblStatusEta = new Label();
        ((ISupportInitialize)pictureBox2).BeginInit();
        SuspendLayout();
        // 
        // btnStart
        // 
        btnStart.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        btnStart.BackColor = Color.Transparent;
        btnStart.BackgroundImage = Resources.btn;
        btnStart.BackgroundImageLayout = ImageLayout.Stretch;
        btnStart.Enabled = false;
        btnStart.FlatStyle = FlatStyle.Popup;
        btnStart.Font = new Font("Minecraft", 14.25F, FontStyle.Bold, GraphicsUnit.Point, 0);
        btnStart.ForeColor = Color.White;
        btnStart.Location = new Point(58, 167);
        btnStart.Margin = new Padding(0);
        btnStart.Name = "btnStart";
        btnStart.Size = new Size(293, 47);
        btnStart.TabIndex = 7;
        btnStart.Text = "loading...";
        btnStart.UseVisualStyleBackColor = false;
        btnStart.Click += btnStart_Click;
        // 
        // usernameInput
        // 
        usernameInput.BackColor = Color.Black;
        usernameInput.BorderStyle = BorderStyle.FixedSingle;
        usernameInput.Font = new Font("Minecraft", 8.25F, FontStyle.Bold, GraphicsUnit.Point, 0);
        usernameInput.ForeColor = Color.White;
        usernameInput.Location = new Point(58, 132);
        usernameInput.MaxLength = 30;
        usernameInput.Name = "usernameInput";
        usernameInput.Size = new Size(293, 19);
        usernameInput.TabIndex = 9;
        usernameInput.TextChanged += usernameInput_TextChanged;
        usernameInput.KeyPress += usernameInput_KeyPress;
        // 
        // label2
        // 
        label2.AutoSize = true;
        label2.BackColor = Color.Transparent;
        label2.Font = new Font("Minecraft", 9F, FontStyle.Bold, GraphicsUnit.Point, 0);
        label2.ForeColor = Color.White;
        label2.Location = new Point(56, 114);
        label2.Name = "label2";
        label2.Size = new Size(74, 12);
        label2.TabIndex = 8;
        label2.Text = "Username";
        // 
        // pictureBox2
        // 
        pictureBox2.BackColor = Color.Transparent;
        pictureBox2.Image = Resources.TalleTec;
        pictureBox2.Location = new Point(23, 22);
        pictureBox2.Name = "pictureBox2";
        pictureBox2.Size = new Size(359, 78);
        pictureBox2.SizeMode = PictureBoxSizeMode.Zoom;
        pictureBox2.TabIndex = 10;
        pictureBox2.TabStop = false;
        // 
        // label1
        // 
        label1.AutoSize = true;
        label1.BackColor = Color.Transparent;
        label1.Font = new Font("Minecraft", 5F, FontStyle.Bold, GraphicsUnit.Point, 0);
        label1.ForeColor = Color.Silver;
        label1.Location = new Point(37, 85);
        label1.Name = "label1";
        label1.Size = new Size(56, 7);
        label1.TabIndex = 11;
        label1.Text = "By DRARERO";
        // 
        // LauncherVersion
        // 
        LauncherVersion.AutoSize = true;
        LauncherVersion.BackColor = Color.Transparent;
        LauncherVersion.Font = new Font("Minecraft", 10F, FontStyle.Bold, GraphicsUnit.Point, 0);
        LauncherVersion.ForeColor = Color.Silver;
        LauncherVersion.Location = new Point(308, 85);
        LauncherVersion.Name = "LauncherVersion";
        LauncherVersion.Size = new Size(74, 15);
        LauncherVersion.TabIndex = 12;
        LauncherVersion.Text = "loading...";
        // 
        // minecraftVersion
        // 
        minecraftVersion.AutoSize = true;
        minecraftVersion.BackColor = Color.Transparent;
        minecraftVersion.Font = new Font("Minecraft", 9F, FontStyle.Bold, GraphicsUnit.Point, 0);
        minecraftVersion.ForeColor = Color.Silver;
        minecraftVersion.Location = new Point(5, 244);
        minecraftVersion.Name = "minecraftVersion";
        minecraftVersion.Size = new Size(62, 12);
        minecraftVersion.TabIndex = 13;
        minecraftVersion.Text = "loading...";
        // 
        // lblStatus
        // 
        lblStatus.AutoSize = true;
        lblStatus.BackColor = Color.Transparent;
        lblStatus.Font = new Font("Minecraft", 9F, FontStyle.Bold, GraphicsUnit.Point, 0);
        lblStatus.ForeColor = Color.White;
        lblStatus.Location = new Point(56, 169);
        lblStatus.Name = "lblStatus";
        lblStatus.Size = new Size(62, 12);
        lblStatus.TabIndex = 14;
        lblStatus.Text = "loading...";
        lblStatus.Visible = false;
        // 
        // progressBar
        // 
        progressBar.Location = new Point(56, 182);
        progressBar.Name = "progressBar";
        progressBar.Size = new Size(295, 32);
        progressBar.TabIndex = 15;
        progressBar.Visible = false;
        // 
        // btnUpdate
        // 
        btnUpdate.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        btnUpdate.BackColor = Color.Transparent;
        btnUpdate.BackgroundImage = Resources.btn;
        btnUpdate.BackgroundImageLayout = ImageLayout.Stretch;
        btnUpdate.FlatStyle = FlatStyle.Popup;
        btnUpdate.Font = new Font("Minecraft", 8F, FontStyle.Bold, GraphicsUnit.Point, 0);
        btnUpdate.ForeColor = Color.White;
        btnUpdate.Location = new Point(329, 238);
        btnUpdate.Margin = new Padding(0);
        btnUpdate.Name = "btnUpdate";
        btnUpdate.Size = new Size(69, 18);
        btnUpdate.TabIndex = 16;
        btnUpdate.Text = "loading...";
        btnUpdate.UseVisualStyleBackColor = false;
        btnUpdate.Visible = false;
        btnUpdate.Click += btnUpdate_Click;
        // 
        // lblStatusSpeed
        // 
        lblStatusSpeed.AutoSize = true;
        lblStatusSpeed.BackColor = Color.Transparent;
        lblStatusSpeed.Font = new Font("Minecraft", 9F, FontStyle.Bold, GraphicsUnit.Point, 0);
        lblStatusSpeed.ForeColor = Color.White;
        lblStatusSpeed.Location = new Point(166, 217);
        lblStatusSpeed.Name = "lblStatusSpeed";
        lblStatusSpeed.Size = new Size(62, 12);
        lblStatusSpeed.TabIndex = 17;
        lblStatusSpeed.Text = "loading...";
        lblStatusSpeed.Visible = false;
        // 
        // lblStatusEta
        // 
        lblStatusEta.AutoSize = true;
        lblStatusEta.BackColor = Color.Transparent;
        lblStatusEta.Font = new Font("Minecraft", 9F, FontStyle.Bold, GraphicsUnit.Point, 0);
        lblStatusEta.ForeColor = Color.White;
        lblStatusEta.Location = new Point(56, 217);
        lblStatusEta.Name = "lblStatusEta";
        lblStatusEta.Size = new Size(62, 12);
        lblStatusEta.TabIndex = 18;
        lblStatusEta.Text = "loading...";
        lblStatusEta.Visible = false;
        // 
        // LauncherForm
        // 
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        BackgroundImage = Resources.background;
        BackgroundImageLayout = ImageLayout.Stretch;
        ClientSize = new Size(404, 261);
        Controls.Add(lblStatusEta);
        Controls.Add(lblStatusSpeed);
        Controls.Add(btnUpdate);
        Controls.Add(lblStatus);
        Controls.Add(progressBar);
        Controls.Add(minecraftVersion);
        Controls.Add(LauncherVersion);
        Controls.Add(label1);
        Controls.Add(pictureBox2);
        Controls.Add(usernameInput);
        Controls.Add(label2);
        Controls.Add(btnStart);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        Icon = (Icon)resources.GetObject("$this.Icon")!;
        MaximizeBox = false;
        MaximumSize = new Size(420, 300);
        MinimumSize = new Size(420, 300);
        Name = "LauncherForm";
        StartPosition = FormStartPosition.CenterScreen;
        Text = "TalleTec Minecraft Launcher";
        Load += LauncherForm_Load;
        ((ISupportInitialize)pictureBox2).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }
}
