using System.Diagnostics;

namespace JalroZa.Tests;

public class LauncherFormTests
{
    // ─────────────────────────────────────────────────────────────────────────
    // Start the launcher
    // ─────────────────────────────────────────────────────────────────────────
    [Fact]
    public void Window_ShowsLauncherVersionAndInstallState()
    {
        using (var window = new LauncherWindow(LauncherWindow.NewHome()))
        {
            Assert.Equal("V" + typeof(LauncherForm).Assembly.GetName().Version, window.Get<Label>("LauncherVersion").Text);
            Assert.Equal("Minecraft not installed.", window.Get<Label>("minecraftVersion").Text);
            Assert.Equal("Install Minecraft", window.Get<Button>("btnStart").Text);
        }

        string home = LauncherWindow.NewHome();
        // The trailing newline is written on purpose: the label below shows "1.20.1" without it,
        // so the launcher trims the file's content.
        File.WriteAllText(Path.Combine(home, ".minecraft_TalleTec", "selected_version.txt"), "1.20.1\n");
        using (var window = new LauncherWindow(home))
        {
            Assert.Equal("1.20.1", window.Get<Label>("minecraftVersion").Text);
            Assert.Equal("Launch", window.Get<Button>("btnStart").Text);
        }
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Username entry
    // ─────────────────────────────────────────────────────────────────────────
    [Fact]
    public void Username_IsFilteredCheckedSavedAndRestored()
    {
        string home = LauncherWindow.NewHome();
        using (var window = new LauncherWindow(home))
        {
            TextBox input = window.Get<TextBox>("usernameInput");
            // Changes go through On so they run on the UI thread. A two-letter name leaves
            // btnStart disabled.
            window.On(_ => input.Text = "ab");
            Assert.False(window.On(_ => window.Get<Button>("btnStart").Enabled));

            // Hyphen, space and '!' are removed as the text is set, so "St-e v!e" becomes "Steve",
            // which is long enough to enable the button.
            window.On(_ => input.Text = "St-e v!e");
            Assert.Equal("Steve", window.On(_ => input.Text));
            Assert.True(window.On(_ => window.Get<Button>("btnStart").Enabled));

            // Click only queues the click, so the test polls for username.txt, which is written
            // even though no game is installed yet.
            window.Click("btnStart");
            window.WaitFor(() => File.Exists(Path.Combine(window.DataPath, "username.txt")), "username.txt");
            Assert.Equal("Steve", File.ReadAllText(Path.Combine(window.DataPath, "username.txt")));
            // Lets the install attempt started by the click end before this window is disposed and
            // a second one opens on the same home.
            window.WaitFor(() => !window.Get<bool>("_isBusy"), "the install attempt to end");
        }

        // A new window on the same home reads the name back from username.txt.
        using (var window = new LauncherWindow(home))
            Assert.Equal("Steve", window.On(_ => window.Get<TextBox>("usernameInput").Text));
    }

    // ─────────────────────────────────────────────────────────────────────────
    // RAM setting
    // ─────────────────────────────────────────────────────────────────────────
    [Fact]
    public void RamSetting_IsWrittenResetOrLowered()
    {
        string home = LauncherWindow.NewHome();
        string ramFile = Path.Combine(home, "JalroZa", "ram.txt");
        using (var window = new LauncherWindow(home))
        {
            // A missing ram.txt is created with 4096 and raises no message box.
            Assert.Equal("4096", File.ReadAllText(ramFile));
            Assert.Empty(window.Messages);
        }

        // Both a non-number and an out-of-range value are rewritten to 4096, with a "RAM Config
        // Reset" box, and the field follows the file.
        foreach (string invalid in new[] { "lots", "40000" })
        {
            File.WriteAllText(ramFile, invalid);
            using var window = new LauncherWindow(home);
            window.WaitForMessage("RAM Config Reset");
            Assert.Equal("4096", File.ReadAllText(ramFile));
            Assert.Equal(4096, window.Get<int>("_maximumRamMb"));
        }

        // A value that is accepted but too large is lowered to 80% of physical RAM. With 16384 MB
        // total, (int)(16384 * 0.8) = 13107, so _maximumRamMb is 13107. With 65536 MB total, the
        // limit 52428 is higher, so 32768 stays.
        ulong totalMb = LauncherForm.GetTotalRamBytes() / (1024UL * 1024UL);
        File.WriteAllText(ramFile, "32768");
        using (var window = new LauncherWindow(home))
            Assert.Equal(Math.Min(32768, (int)(totalMb * 0.8)), window.Get<int>("_maximumRamMb"));

        // A value below the limit is kept as written.
        File.WriteAllText(ramFile, "1024");
        using (var window = new LauncherWindow(home))
            Assert.Equal(1024, window.Get<int>("_maximumRamMb"));
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Interrupted install
    // ─────────────────────────────────────────────────────────────────────────
    [Fact]
    public void InterruptedInstall_IsTreatedAsNotInstalled()
    {
        string home = LauncherWindow.NewHome();
        File.WriteAllText(Path.Combine(home, ".minecraft_TalleTec", "selected_version.txt"), "1.20.1");
        // An .installing file left in the game folder outweighs selected_version.txt: the window
        // reports no install and offers to install.
        File.WriteAllText(Path.Combine(home, ".minecraft_TalleTec", ".installing"), "");
        File.WriteAllText(Path.Combine(home, "JalroZa", "username.txt"), "Steve");
        using (var window = new LauncherWindow(home))
        {
            Assert.Equal("Minecraft not installed.", window.Get<Label>("minecraftVersion").Text);
            Assert.Equal("Install Minecraft", window.Get<Button>("btnStart").Text);

            window.Click("btnStart");
            window.WaitFor(() => window.Get<Label>("minecraftVersion").Text == "1.20.1", "the install");
            Assert.False(File.Exists(Path.Combine(window.GamePath, ".installing")));
        }

        home = LauncherWindow.NewHome();
        // A selected_version.txt holding only whitespace counts as no install.
        File.WriteAllText(Path.Combine(home, ".minecraft_TalleTec", "selected_version.txt"), "  \n");
        using (var window = new LauncherWindow(home))
            Assert.Equal("Install Minecraft", window.Get<Button>("btnStart").Text);
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Running-game and busy guards
    // ─────────────────────────────────────────────────────────────────────────
    [Fact]
    public void RunningGame_BlocksStartAndUpdate()
    {
        string home = LauncherWindow.NewHome();
        File.WriteAllText(Path.Combine(home, "JalroZa", "username.txt"), "Steve");
        // A copy of /bin/sleep named java inside the game folder, running for 60 seconds, is what
        // the launcher sees as a running game. The test therefore needs a system with /bin/sleep.
        string game = Path.Combine(home, ".minecraft_TalleTec", "java");
        File.Copy("/bin/sleep", game);
        using Process running = Process.Start(game, "60");
        try
        {
            using (var window = new LauncherWindow(home))
            {
                // With no install, the click is refused with "Install Blocked" and the busy flag
                // is never left set.
                window.Click("btnStart");
                window.WaitForMessage("Install Blocked");
                Assert.False(window.Get<bool>("_isBusy"));
            }

            // Once a version is selected, the same running process gives "Already Running"
            // instead.
            File.WriteAllText(Path.Combine(home, ".minecraft_TalleTec", "selected_version.txt"), "1.20.1");
            using (var window = new LauncherWindow(home))
            {
                window.Click("btnStart");
                window.WaitForMessage("Already Running");
                Assert.False(window.Get<bool>("_isBusy"));

                // Answering Yes to "Confirm Reinstall" takes the update path on to its
                // running-game check. That check must refuse before selected_version.txt is
                // touched.
                window.Answer = title => title == "Confirm Reinstall" ? "Yes" : "OK";
                // btnUpdate is not enabled right after the window opens, so the test waits for it
                // before clicking.
                window.WaitFor(() => window.On(_ => window.Get<Button>("btnUpdate").Enabled), "the update button");
                window.Click("btnUpdate");
                window.WaitForMessage("Update/reinstall Blocked");
                Assert.Equal("1.20.1", File.ReadAllText(Path.Combine(home, ".minecraft_TalleTec", "selected_version.txt")));
            }
        }
        finally
        {
            // In finally, so the sleep process is ended even when an assertion above fails.
            running.Kill();
        }
    }

    [Fact]
    public void BusyWindow_WontClose()
    {
        string home = LauncherWindow.NewHome();
        File.WriteAllText(Path.Combine(home, "JalroZa", "username.txt"), "Steve");
        using IDisposable checksum = LauncherWindow.Serve("dl/MinecraftChecksum.txt", new string('0', 64));
        // A null answer leaves that box open, which keeps the install attempt, and so _isBusy,
        // going.
        using var window = new LauncherWindow(home, title => title == "Checksum Mismatch" ? null : "OK");

        window.Click("btnStart");
        window.WaitForMessage("Checksum Mismatch");
        Assert.True(window.Get<bool>("_isBusy"));
        // Closing while busy is refused. The 500 ms pause gives a close time to take effect before
        // Exited is checked.
        window.On(form => { form.Close(); return 0; });
        Thread.Sleep(500);
        Assert.False(window.Exited);

        // Cancel on the still-open mismatch box ends the attempt. After that, the same Close
        // disposes the form.
        window.Answer = _ => "Cancel";
        window.WaitFor(() => !window.Get<bool>("_isBusy"), "the install attempt to end");
        window.On(form => { form.Close(); return 0; });
        window.WaitFor(() => window.Exited, "the window to close");
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Log
    // ─────────────────────────────────────────────────────────────────────────
    [Fact]
    public void Log_IsAppendedAndRotatedPastTwoMegabytes()
    {
        string home = LauncherWindow.NewHome();
        string log = Path.Combine(home, "JalroZa", "launcher.log");
        // The log starts just over 2 MB (2 * 1024 * 1024 + 4 bytes), with three older logs beside
        // it.
        File.WriteAllText(log, "old0" + new string('x', 2 * 1024 * 1024));
        for (int i = 1; i <= 3; i++)
            File.WriteAllText($"{log}.{i}", $"old{i}");

        using IDisposable latest = LauncherWindow.Serve("api/app/LatestMinecraftVersion.txt", null);
        using var window = new LauncherWindow(home);
        window.WaitFor(() => File.Exists(log) && File.ReadAllText(log).Contains("Failed to fetch latest version"), "the log line");

        // Rotation shifts every file up by one: launcher.log becomes .1, .1 becomes .2 and .2
        // becomes .3. The old .3 is dropped, so no .4 appears.
        Assert.StartsWith("old0", File.ReadAllText(log + ".1"));
        Assert.Equal("old1", File.ReadAllText(log + ".2"));
        Assert.Equal("old2", File.ReadAllText(log + ".3"));
        Assert.False(File.Exists(log + ".4"));
    }
}
