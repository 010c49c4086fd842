/*
 * Runs LauncherForm for tests against a bash server script that is started once and named to the
 * launcher in JALROZA_SERVER_URL. A single background STA thread runs the message loop every
 * window uses. A 50 ms timer on that thread scans open message boxes for the newest window,
 * records them in Messages and clicks the button Answer picks. Test code reaches the form through
 * On, Get and Click, which marshal onto that thread, and WaitFor polls from the test thread.
 * Parallel tests are turned off because XDG_CONFIG_HOME, _current and the served files are shared
 * by the whole process.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalroZa.Tests;

/// <summary>
/// Opens a LauncherForm as Main does, with its data and game folders in a temporary
/// XDG_CONFIG_HOME, and answers the message boxes it raises. All windows share one UI thread,
/// as Mono marshals every await of Windows Forms to the first UI thread there is.
/// </summary>
internal sealed class LauncherWindow : IDisposable
{
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

    /// <summary>
    /// Static fields initialize in textual order, so the server is up and JALROZA_SERVER_URL is set
    /// before the UI thread can create any form.
    /// </summary>
    public static readonly string ServerRoot = StartServer();
    private static readonly Control Ui = StartUiThread();
    /// <summary>
    /// The newest window: the timer answers message boxes only for it, using its Answer and
    /// Messages.
    /// </summary>
    private static LauncherWindow? _current;

    /// <summary>
    /// Each box is logged only once. Each button is clicked only once, because the timer fires
    /// again before a queued click closes its box.
    /// </summary>
    private readonly HashSet<Form> _seenBoxes = new();
    private readonly HashSet<Button> _pressedButtons = new();

    public LauncherWindow(string home, Func<string, string?>? answer = null)
    {
        Home = home;
        Answer = answer ?? (_ => "OK");
        // Must be set before the form is created. This is process-wide, so windows on different
        // homes cannot be open at the same time.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        _current = this;

        var shown = new ManualResetEventSlim();
        // The form is built and shown on the UI thread. The constructor then blocks until Shown
        // fires, failing after 30 seconds.
        Ui.BeginInvoke(new Action(() =>
        {
            Form = new LauncherForm();
            Form.Shown += (_, _) => shown.Set();
            Form.Show();
        }));
        Assert.True(shown.Wait(TimeSpan.FromSeconds(30)), "the window did not open");
    }

    public static string NewHome()
    {
        string home = Path.Combine(Path.GetTempPath(), "JalroZa.Tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(home, "JalroZa"));
        Directory.CreateDirectory(Path.Combine(home, ".minecraft_TalleTec"));
        // The temp archive is shared by every home, so each test starts without one left by an
        // earlier test.
        File.Delete(Path.Combine(Path.GetTempPath(), "TalleTec_minecraft.zip"));
        return home;
    }

    public string Home { get; }
    public string DataPath => Path.Combine(Home, "JalroZa");
    public string GamePath => Path.Combine(Home, ".minecraft_TalleTec");
    public LauncherForm Form { get; private set; } = null!;
    public bool Exited => On(form => form.IsDisposed);

    // Title of a message box → text of the button to press; null leaves the box open
    public Func<string, string?> Answer { get; set; }

    // "title: text" of every message box raised
    public ConcurrentQueue<string> Messages { get; } = new();

    /// <summary>
    /// Reads a private field on the UI thread. A wrong name makes GetField return null and throws
    /// NullReferenceException, and a wrong T throws InvalidCastException.
    /// </summary>
    public T Get<T>(string field) => On(form => (T)typeof(LauncherForm).GetField(field, Private)!.GetValue(form));

    /// <summary>
    /// Invoke blocks until the UI thread has run the action on Form and hands back its result.
    /// </summary>
    public T On<T>(Func<LauncherForm, T> action) => (T)Ui.Invoke(action, Form);

    /// <summary>
    /// BeginInvoke lets the test go on while the click handler runs or while a box it raised waits
    /// for the timer to answer.
    /// </summary>
    public void Click(string button) => Ui.BeginInvoke(new Action(() =>
        ((Button)typeof(LauncherForm).GetField(button, Private)!.GetValue(Form)).PerformClick()));

    /// <summary>
    /// The condition is checked at least once before the deadline is. It is then polled every 50
    /// ms, and the test fails with the message "timed out waiting for" plus the given description.
    /// </summary>
    public void WaitFor(Func<bool> condition, string what, int seconds = 30)
    {
        DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out waiting for " + what);
            Thread.Sleep(50);
        }
    }

    /// <summary>
    /// Matching on "title:" keeps one title from matching another that starts with it: "Install"
    /// does not match "Install Blocked: …".
    /// </summary>
    public void WaitForMessage(string title, int seconds = 30) =>
        WaitFor(() => Messages.Any(message => message.StartsWith(title + ":")), "message box " + title, seconds);

    // Replaces a file the server stand-in hands out (null: removes it) until disposed
    public static IDisposable Serve(string file, string? content)
    {
        string path = Path.Combine(ServerRoot, file);
        // The original bytes are kept, so disposing writes them back. If there was no file,
        // disposing deletes whatever the test wrote.
        byte[]? original = File.Exists(path) ? File.ReadAllBytes(path) : null;
        if (content == null) File.Delete(path);
        else File.WriteAllText(path, content);
        return new Restore(() =>
        {
            if (original == null) File.Delete(path);
            else File.WriteAllBytes(path, original);
        });
    }

    // Starts stubs/mc-server/serve on a free port and points the launcher at it
    private static string StartServer()
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        // Walks up from the test binaries' folder. Past the root, GetDirectoryName gives null and
        // the search throws.
        while (!File.Exists(Path.Combine(dir, "stubs", "mc-server", "serve")))
            dir = Path.GetDirectoryName(dir) ?? throw new InvalidOperationException("stubs/mc-server/serve not found");
        string serverDir = Path.Combine(dir, "stubs", "mc-server");

        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        // Binding port 0 makes the OS pick a free port. The listener is stopped again so the
        // script can bind that port.
        int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var server = Process.Start(new ProcessStartInfo("bash", $"\"{Path.Combine(serverDir, "serve")}\" {port}")
        {
            UseShellExecute = false,
            RedirectStandardError = true // its request log, read and dropped
        })!;
        // Reading stderr asynchronously keeps the pipe from filling and stalling the server.
        server.BeginErrorReadLine();
        AppDomain.CurrentDomain.DomainUnload += (_, _) => server.Kill();
        AppDomain.CurrentDomain.ProcessExit += (_, _) => server.Kill();

        string url = $"http://127.0.0.1:{port}";
        using var http = new System.Net.WebClient();
        // Polls update.xml every 200 ms. The filter swallows failures only while the 60 s deadline
        // is ahead and the server is alive; otherwise the exception escapes and the static
        // initializer fails.
        for (DateTime deadline = DateTime.UtcNow.AddSeconds(60); ; Thread.Sleep(200))
        {
            try
            {
                http.DownloadString(url + "/api/app/update.xml");
                break;
            }
            catch (Exception) when (DateTime.UtcNow < deadline && !server.HasExited) { }
        }
        // Set only once the server answers, so no form is built against a server that is not
        // listening.
        Environment.SetEnvironmentVariable("JALROZA_SERVER_URL", url);
        return Path.Combine(serverDir, "www");
    }

    private static Control StartUiThread()
    {
        var ui = new TaskCompletionSource<Control>();
        var thread = new Thread(() =>
        {
            var control = new Control();
            // Reading Handle creates the window handle on this thread, so Invoke and BeginInvoke
            // on this control run here.
            _ = control.Handle;
            using var timer = new System.Windows.Forms.Timer { Interval = 50 };
            // The tick runs on the UI thread, including inside the modal loop of a shown message
            // box, which lets the timer close the very box it is blocking behind.
            timer.Tick += (_, _) => _current?.AnswerMessageBoxes();
            timer.Start();
            ui.SetResult(control);
            while (true)
            {
                // Application.Exit, as the launcher calls it, ends a run and drops Mono's context
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                Application.Run();
            }
        }) { IsBackground = true };
        // Windows Forms needs an STA thread for its windows and dialogs.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Blocks until the thread has created its handle and started the timer.
        return ui.Task.Result;
    }

    private void AnswerMessageBoxes()
    {
        // Message boxes are found by class name, and their text and buttons are read from private
        // fields by name. If a field is missing, GetField returns null and the ! throws.
        foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
        {
            if (_seenBoxes.Add(box))
                Messages.Enqueue(box.Text + ": " + box.GetType().GetField("msgbox_text", Private)!.GetValue(box));

            // Asked on every tick, so a test can change Answer while a box is open. "&" is
            // stripped, so "&Yes" matches "Yes". A null answer matches no button and the box
            // stays.
            string? answer = Answer(box.Text);
            Button? button = ((Button?[]?)box.GetType().GetField("buttons", Private)!.GetValue(box))?
                .FirstOrDefault(b => b != null && b.Text.Replace("&", "") == answer);
            // The click is queued on the box rather than run inside the tick handler.
            if (button != null && _pressedButtons.Add(button))
                box.BeginInvoke(new Action(button.PerformClick));
        }
    }

    private sealed class Restore(Action restore) : IDisposable
    {
        public void Dispose() => restore();
    }

    public void Dispose()
    {
        // Answers any box raised while the form is disposed with OK, so disposal is not left
        // waiting on an open box.
        Answer = _ => "OK";
        Ui.Invoke(new Action(() => Form?.Dispose()));
    }
}
