using System.Collections.Concurrent;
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

    private static readonly Control Ui = StartUiThread();
    private static LauncherWindow? _current;

    private readonly HashSet<Form> _seenBoxes = new();
    private readonly HashSet<Button> _pressedButtons = new();

    public LauncherWindow(string home, Func<string, string?>? answer = null)
    {
        Home = home;
        Answer = answer ?? (_ => "OK");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        _current = this;

        var shown = new ManualResetEventSlim();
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

    public T Get<T>(string field) => On(form => (T)typeof(LauncherForm).GetField(field, Private)!.GetValue(form));

    public T On<T>(Func<LauncherForm, T> action) => (T)Ui.Invoke(action, Form);

    public void Click(string button) => Ui.BeginInvoke(new Action(() =>
        ((Button)typeof(LauncherForm).GetField(button, Private)!.GetValue(Form)).PerformClick()));

    public void WaitFor(Func<bool> condition, string what, int seconds = 30)
    {
        DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out waiting for " + what);
            Thread.Sleep(50);
        }
    }

    public void WaitForMessage(string title) =>
        WaitFor(() => Messages.Any(message => message.StartsWith(title + ":")), "message box " + title);

    private static Control StartUiThread()
    {
        var ui = new TaskCompletionSource<Control>();
        var thread = new Thread(() =>
        {
            var control = new Control();
            _ = control.Handle;
            using var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (_, _) => _current?.AnswerMessageBoxes();
            timer.Start();
            ui.SetResult(control);
            while (true)
                Application.Run(); // Application.Exit, as the launcher calls it, ends one run
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return ui.Task.Result;
    }

    private void AnswerMessageBoxes()
    {
        foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
        {
            if (_seenBoxes.Add(box))
                Messages.Enqueue(box.Text + ": " + box.GetType().GetField("msgbox_text", Private)!.GetValue(box));

            string? answer = Answer(box.Text);
            Button? button = ((Button?[]?)box.GetType().GetField("buttons", Private)!.GetValue(box))?
                .FirstOrDefault(b => b != null && b.Text.Replace("&", "") == answer);
            if (button != null && _pressedButtons.Add(button))
                box.BeginInvoke(new Action(button.PerformClick));
        }
    }

    public void Dispose()
    {
        Answer = _ => "OK";
        Ui.Invoke(new Action(() => Form?.Dispose()));
    }
}
