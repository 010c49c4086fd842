// Stand-in for AutoUpdater.NET: reads the update XML in the background and, when it names a newer
// version than the launcher's, downloads the file at its url, starts it and exits the application.
using System.Diagnostics;
using System.Drawing;
using System.Net.Http;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;

namespace AutoUpdaterDotNET;

public enum Mode
{
    Normal,
    Forced
}

public static class AutoUpdater
{
    private static Form? _owner;

    public static bool Mandatory { get; set; }
    public static Mode UpdateMode { get; set; }
    public static bool ReportErrors { get; set; }
    public static bool RunUpdateAsAdmin { get; set; }
    public static bool TopMost { get; set; }
    public static Bitmap? Icon { get; set; }

    public static void SetOwner(Form form) => _owner = form;

    /// <summary>
    /// Unlike AutoUpdater.NET, which shows its update dialog unless a mandatory update runs in
    /// Forced mode, this stub never asks; Mandatory, UpdateMode, TopMost and Icon are only stored.
    /// </summary>
    public static void Start(string appCastUrl)
    {
        Form? owner = _owner;
        Task.Run(async () =>
        {
            try
            {
                using var http = new HttpClient();
                XElement item = XDocument.Parse(await http.GetStringAsync(appCastUrl)).Descendants("item").First();
                var version = new Version((string)item.Element("version")!);
                string url = ((string)item.Element("url")!).Trim();

                Version? installed = (owner?.GetType().Assembly ?? Assembly.GetEntryAssembly())?.GetName().Version;
                if (installed != null && version <= installed) return;

                string file = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(url).LocalPath));
                using (HttpResponseMessage response = await http.GetAsync(url))
                using (FileStream stream = File.Create(file))
                    await response.EnsureSuccessStatusCode().Content.CopyToAsync(stream);

                Process.Start(new ProcessStartInfo(file)
                {
                    UseShellExecute = true,
                    Verb = RunUpdateAsAdmin ? "runas" : ""
                });
                if (owner != null && owner.IsHandleCreated) owner.Invoke(new Action(Application.Exit));
                else Application.Exit();
            }
            catch (Exception ex)
            {
                if (ReportErrors)
                    MessageBox.Show(ex.Message, "Update Check Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        });
    }
}
