/*
 * Runs the launcher window against the files served from ServerRoot and checks self-update, the
 * update button, install, reinstall and launch. Each test builds a fresh home with HomeWith and
 * may swap one served file through LauncherWindow.Serve, scoped by a using block. It then clicks
 * buttons and polls with WaitFor, reading controls and private fields by name through Get, with On
 * wrapping reads of control state. A callback given to the constructor, or set later on Answer,
 * maps a dialog title to the button pressed.
 */
namespace JalroZa.Tests;

// Jobs against the distribution server stand-in (stubs/mc-server)
public class ServerJobsTests
{
    /// <summary>
    /// The install test asserts this file is gone afterwards. The reuse test copies the served zip
    /// here beforehand so the launcher can find it.
    /// </summary>
    private static readonly string TempZip = Path.Combine(Path.GetTempPath(), "TalleTec_minecraft.zip");

    /// <summary>
    /// The username "Steve" is what the launch test later expects after --username. A null
    /// installedVersion leaves out selected_version.txt, so the Start button offers "Install
    /// Minecraft".
    /// </summary>
    private static string HomeWith(string? installedVersion)
    {
        string home = LauncherWindow.NewHome();
        File.WriteAllText(Path.Combine(home, "JalroZa", "username.txt"), "Steve");
        if (installedVersion != null)
            File.WriteAllText(Path.Combine(home, ".minecraft_TalleTec", "selected_version.txt"), installedVersion);
        return home;
    }

    private static void InstallThroughStart(LauncherWindow window)
    {
        window.Click("btnStart");
        // Both conditions are awaited together, so callers continue only once the job has also
        // cleared its busy flag, not just relabelled the button.
        window.WaitFor(() => window.On(_ => window.Get<Button>("btnStart").Text == "Launch" && !window.Get<bool>("_isBusy")), "the install");
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Self-update check
    // ─────────────────────────────────────────────────────────────────────────
    [Fact]
    public void SelfUpdate_NewerVersionIsDownloadedAndTheLauncherExits()
    {
        string setup = Path.Combine(Path.GetTempPath(), "JalroZaSetup.exe");
        // Deleting the setup file first means the later File.Exists check passes only if this run
        // wrote it.
        File.Delete(setup);
        string xml = File.ReadAllText(Path.Combine(LauncherWindow.ServerRoot, "api/app/update.xml"));
        using IDisposable update = LauncherWindow.Serve("api/app/update.xml",
            System.Text.RegularExpressions.Regex.Replace(xml, "<version>.*</version>", "<version>99.0.0.0</version>"));

        // Nothing is clicked: the check runs when the window opens, and the test expects an exit
        // without any user action.
        using var window = new LauncherWindow(HomeWith(null));
        window.WaitFor(() => window.Exited, "the launcher to exit");
        Assert.True(File.Exists(setup));
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Latest version / update button
    // ─────────────────────────────────────────────────────────────────────────
    [Fact]
    public void UpdateButton_ComparesInstalledWithLatestVersion()
    {
        Button UpdateButtonOnceFetched(LauncherWindow window)
        {
            // "loading..." is the text shown until the latest-version fetch is applied.
            window.WaitFor(() => window.On(_ => window.Get<Button>("btnUpdate").Text != "loading..."), "the latest version");
            return window.Get<Button>("btnUpdate");
        }

        // The installed version equals the served latest, 1.20.1, so the button reads "Reinstall"
        // and its tooltip shows the installed version.
        using (var window = new LauncherWindow(HomeWith("1.20.1")))
        {
            Button button = UpdateButtonOnceFetched(window);
            Assert.True(window.On(_ => button.Visible));
            Assert.Equal("Reinstall", window.On(_ => button.Text));
            Assert.Equal("1.20.1", window.On(_ => window.Get<ToolTip>("toolTipUpdateBtn").GetToolTip(button)));
        }

        // An installed 1.19.4 is older than the latest 1.20.1, so the button reads "Update".
        using (var window = new LauncherWindow(HomeWith("1.19.4")))
        {
            Button button = UpdateButtonOnceFetched(window);
            Assert.Equal("Update", window.On(_ => button.Text));
        }

        // With the version file served as null, the failed fetch leaves _latestVersion null and
        // the button hidden.
        using (LauncherWindow.Serve("api/app/LatestMinecraftVersion.txt", null))
        using (var window = new LauncherWindow(HomeWith("1.20.1")))
        {
            window.WaitFor(() => window.Get<string?>("_latestVersion") == null && !window.On(_ => window.Get<Button>("btnUpdate").Visible), "the failed fetch");
        }

        // With no installed version the button stays hidden. This is checked at once, without
        // waiting for the fetch.
        using (var window = new LauncherWindow(HomeWith(null)))
            Assert.False(window.On(_ => window.Get<Button>("btnUpdate").Visible));
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Install Minecraft, and the checks it rests on
    // ─────────────────────────────────────────────────────────────────────────
    [Fact]
    public void Install_DownloadsVerifiesAndExtractsIntoACleanGameFolder()
    {
        string home = HomeWith(null);
        // This file must be gone after install, which shows that the game folder is cleared before
        // extraction.
        File.WriteAllText(Path.Combine(home, ".minecraft_TalleTec", "leftover.txt"), "old");
        using var window = new LauncherWindow(home);

        InstallThroughStart(window);

        Assert.Equal("1.20.1", window.On(_ => window.Get<Label>("minecraftVersion").Text));
        Assert.True(File.Exists(Path.Combine(window.GamePath, "versions", "1.20.1", "1.20.1.json")));
        Assert.False(File.Exists(Path.Combine(window.GamePath, "leftover.txt")));
        // No .installing file remains and the temporary zip is removed after a successful install.
        // No dialogs appear.
        Assert.False(File.Exists(Path.Combine(window.GamePath, ".installing")));
        Assert.False(File.Exists(TempZip));
        Assert.Empty(window.Messages);
    }

    [Fact]
    public void Install_ChecksumMismatch_CancelExtractsNothing()
    {
        using IDisposable checksum = LauncherWindow.Serve("dl/MinecraftChecksum.txt", new string('0', 64));
        // Only the mismatch dialog is answered with "Cancel"; any other title gets "OK".
        using var window = new LauncherWindow(HomeWith(null), title => title == "Checksum Mismatch" ? "Cancel" : "OK");

        window.Click("btnStart");
        window.WaitForMessage("Checksum Mismatch");
        // The busy flag is awaited before the asserts, so they see the finished state: no versions
        // folder, and Start still offers the install.
        window.WaitFor(() => !window.Get<bool>("_isBusy"), "the install to stop");

        Assert.False(Directory.Exists(Path.Combine(window.GamePath, "versions")));
        Assert.Equal("Install Minecraft", window.On(_ => window.Get<Button>("btnStart").Text));
    }

    [Fact]
    public void Install_UnreadableChecksum_AsksAndAbortStops()
    {
        using IDisposable checksum = LauncherWindow.Serve("dl/MinecraftChecksum.txt", null);
        // With the checksum file served as null it cannot be read, and "Abort" is picked on the
        // prompt that follows.
        using var window = new LauncherWindow(HomeWith(null), title => title == "Invalid Checksum File" ? "Abort" : "OK");

        window.Click("btnStart");
        window.WaitForMessage("Invalid Checksum File");
        window.WaitFor(() => !window.Get<bool>("_isBusy"), "the install to stop");

        Assert.False(Directory.Exists(Path.Combine(window.GamePath, "versions")));
    }

    [Fact]
    public void Install_ReusesAZipLeftFromBeforeWhenItsChecksumMatches()
    {
        string home = HomeWith(null);
        // The zip is placed in the temp path and no longer served. The 1.20.1.jar check therefore
        // passes only if the launcher reuses the local copy after the checksum matches.
        File.Copy(Path.Combine(LauncherWindow.ServerRoot, "dl/minecraft.zip"), TempZip, overwrite: true);
        using IDisposable zip = LauncherWindow.Serve("dl/minecraft.zip", null);
        using var window = new LauncherWindow(home);

        InstallThroughStart(window);

        Assert.True(File.Exists(Path.Combine(window.GamePath, "versions", "1.20.1", "1.20.1.jar")));
        Assert.Empty(window.Messages);
    }

    [Fact]
    public void Install_ServerThatSendsNoHeaders_FailsAndFreesTheWindow()
    {
        string zip = Path.Combine(LauncherWindow.ServerRoot, "dl/minecraft.zip");
        using IDisposable original = LauncherWindow.Serve("dl/minecraft.zip", null);
        // http.server blocks opening a FIFO that has no writer, before it sends any header
        System.Diagnostics.Process.Start("mkfifo", $"\"{zip}\"")!.WaitForExit();
        // The finally block always opens and removes the FIFO, even if the wait fails, so the
        // stalled request ends and no FIFO is left in ServerRoot.
        try
        {
            using var window = new LauncherWindow(HomeWith(null));
            window.Click("btnStart");
            // Up to 60 seconds are allowed, because no headers ever arrive and the error shows
            // only once the launcher stops waiting.
            window.WaitForMessage("Download Error", seconds: 60);
            window.WaitFor(() => !window.Get<bool>("_isBusy"), "the install to stop");
        }
        finally
        {
            // A writer lets the stalled request end
            System.Diagnostics.Process.Start("bash", $"-c 'exec 3<>\"{zip}\"; rm \"{zip}\"'")!.WaitForExit();
        }
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Update / reinstall
    // ─────────────────────────────────────────────────────────────────────────
    [Fact]
    public void Update_AsksFirstThenReinstalls()
    {
        string home = HomeWith("1.19.4");
        // The save file shows whether the game folder was cleared: answering "No" keeps it, and
        // answering "Yes" removes it.
        string world = Path.Combine(home, ".minecraft_TalleTec", "saves", "world.dat");
        Directory.CreateDirectory(Path.GetDirectoryName(world)!);
        File.WriteAllText(world, "world");
        using var window = new LauncherWindow(home, title => title == "Confirm Reinstall" ? "No" : "OK");
        window.WaitFor(() => window.On(_ => window.Get<Button>("btnUpdate").Text == "Update"), "the update button");

        window.Click("btnUpdate");
        window.WaitForMessage("Confirm Reinstall");
        // The pause gives the launcher time to act on "No" before the test asserts that the file
        // and the version label are unchanged.
        Thread.Sleep(500);
        Assert.True(File.Exists(world));
        Assert.Equal("1.19.4", window.On(_ => window.Get<Label>("minecraftVersion").Text));

        // The same window is reused with the answer switched to "Yes", so the second click goes
        // through to the reinstall.
        window.Answer = title => title == "Confirm Reinstall" ? "Yes" : "OK";
        window.Click("btnUpdate");
        // The label returning to "Reinstall" means the installed version now equals the latest
        // one.
        window.WaitFor(() => window.On(_ => window.Get<Button>("btnUpdate").Text == "Reinstall"), "the reinstall");
        Assert.Equal("1.20.1", window.On(_ => window.Get<Label>("minecraftVersion").Text));
        Assert.False(File.Exists(world));
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Launch Minecraft
    // ─────────────────────────────────────────────────────────────────────────
    [Fact]
    public void Launch_StartsTheInstalledVersionAndExits()
    {
        string home = HomeWith(null);
        // The 2048 written here should appear as -Xmx2048m in the game arguments.
        File.WriteAllText(Path.Combine(home, "JalroZa", "ram.txt"), "2048");
        using (var window = new LauncherWindow(home))
        {
            InstallThroughStart(window);

            window.Click("btnStart");
            window.WaitFor(() => window.Exited, "the launcher to exit");
            // The arguments file is awaited separately, after the exit, because the test waits on
            // each event on its own.
            window.WaitFor(() => File.Exists(Path.Combine(window.GamePath, "game-args.txt")), "the game to start");
        }

        // The arguments are read after the window is disposed, one per line.
        string[] lines = File.ReadAllLines(Path.Combine(home, ".minecraft_TalleTec", "game-args.txt"));
        Assert.Contains("-Xmx2048m", lines);
        Assert.Equal(["--username", "Steve"], lines.SkipWhile(line => line != "--username").Take(2));
        Assert.Equal(["--versionType", "TalleTec " + typeof(LauncherForm).Assembly.GetName().Version], lines.SkipWhile(line => line != "--versionType").Take(2));
        // The server and port must be the last four arguments.
        Assert.Equal(["--server", "play.mc-server.example", "--port", "25565"], lines.Skip(lines.Length - 4));
    }

    [Fact]
    public void Launch_MissingVersionShowsLaunchFailed()
    {
        // selected_version.txt names 1.20.1, but nothing was extracted, so launching fails and the
        // launcher stays open.
        using var window = new LauncherWindow(HomeWith("1.20.1"));
        window.Click("btnStart");
        window.WaitForMessage("Launch Failed");
        Assert.False(window.Exited);
    }
}
