using System.Net.Sockets;
using System.Reflection;
using System.Text;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace MuseDesktop.Tests;

/// <summary>Runs MainForm as Program does, on a data folder of its own, and reaches into it the
/// way a user would: the tray menu, the keys, the dialogs it opens.</summary>
internal sealed class Ui : IDisposable
{
    public string DataDir { get; }
    public MainForm Form { get; }

    /// <summary>`dataDir` is what DESKBRIDGE_DATA_DIR is set to; by default a new folder.</summary>
    public Ui(string? dataDir = null, bool startHidden = false)
    {
        DataDir = dataDir ?? NewDataDir();
        Environment.SetEnvironmentVariable("DESKBRIDGE_DATA_DIR", DataDir);
        Form = new MainForm(startHidden);
        Form.Show();
        Pump(() => Form.Visible == !startHidden);
    }

    public static string NewDataDir(bool setupShown = true)
    {
        var dir = Path.Combine(Path.GetTempPath(), "deskbridge-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        if (setupShown) File.WriteAllText(Path.Combine(dir, "settings.json"), "{\"SetupWizardShown\":true}");
        return dir;
    }

    public T Field<T>(string name) => Get<T>(Form, name);

    public static T Get<T>(object owner, string name)
        => (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

    public NotifyIcon Tray => Field<NotifyIcon>("_tray");

    public ToolStripItem TrayItem(string text)
        => Tray.ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text.StartsWith(text));

    public void Key(Keys keys)
    {
        var msg = new Message();
        typeof(MainForm).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(Form, new object[] { msg, keys });
    }

    public void Dispose()
    {
        if (!Form.IsDisposed) TrayItem("Quit").PerformClick();
    }

    public static void Pump(Func<bool> until)
    {
        var end = DateTime.Now.AddSeconds(15);
        while (!until() && DateTime.Now < end)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>Runs `act` on the next modal dialog once it is open, then closes it.</summary>
    public static void OnNextDialog(Action<Form> act)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
            if (dialog is null) return;
            timer.Dispose();
            try { act(dialog); }
            finally { dialog.Close(); }
        };
        timer.Start();
    }

    /// <summary>One HTTP/1.1 call to the bridge on 127.0.0.1; returns the status code.</summary>
    public static int Call(string? authorization, string path = "/status")
    {
        using var client = new TcpClient("127.0.0.1", BridgeServer.Port);
        var stream = client.GetStream();
        var request = Encoding.ASCII.GetBytes($"GET {path} HTTP/1.1\r\nHost: 127.0.0.1\r\n"
            + (authorization is null ? "" : $"Authorization: {authorization}\r\n") + "\r\n");
        stream.Write(request, 0, request.Length);
        return int.Parse(new StreamReader(stream).ReadLine()!.Split(' ')[1]);
    }

    /// <summary>Runs the program's own entry, as the command line does.</summary>
    public static int Main(params string[] args)
        => (int)typeof(MainForm).Assembly.EntryPoint!.Invoke(null, new object[] { args })!;
}
