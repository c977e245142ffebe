/*
 * Drives MainForm through the Ui harness: the tray menu, navigation buttons and keys, the WebView2
 * guards, bridge pause and quit, close-to-tray, the bridge status dialog, the first-run setup
 * window, saved window bounds and data-folder migration. Private fields are read by name through
 * Field. Dialogs are handled by a callback registered with OnNextDialog before the action that
 * opens them. Ui.Pump waits until a condition holds, which the asynchronous WebView2 start-up
 * needs.
 */
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace MuseDesktop.Tests;

public class MainFormTests
{
    [Fact]
    public void StartsHiddenInTheTrayWithTheBridgeOnAndComesBackFromTheTray()
    {
        using var ui = new Ui(startHidden: true);
        Assert.False(ui.Form.Visible);
        // When started hidden, the tray tooltip names the port the bridge listens on.
        Assert.Equal($"DeskBridge — bridge on :{BridgeServer.Port}", ui.Tray.Text);

        ui.TrayItem("Open DeskBridge window").PerformClick();
        // Showing the form and loading the home page both finish asynchronously, so the test waits
        // for both.
        Ui.Pump(() => ui.Form.Visible && ui.Field<Label>("_urlLabel").Text == "https://muse.ai/");
        Assert.True(ui.Form.Visible);
        Assert.Equal("https://muse.ai/", ui.Field<Label>("_urlLabel").Text);
    }

    [Fact]
    public void BackForwardHomeAndReloadFollowTheHistory()
    {
        using var ui = new Ui();
        var web = ui.Field<WebView2>("_web");
        var back = ui.Field<Button>("_btnBack");
        var forward = ui.Field<Button>("_btnForward");
        var address = ui.Field<Label>("_urlLabel");
        // The WebView2 core is created asynchronously; before any navigation there is no history,
        // so Back is disabled.
        Ui.Pump(() => web.CoreWebView2 is not null);
        Assert.False(back.Enabled);

        web.CoreWebView2.Navigate("https://muse.ai/library");
        Assert.True(back.Enabled);
        Assert.False(forward.Enabled);
        Assert.Equal("https://muse.ai/library", address.Text);

        // Alt+Left goes back and F5 reloads in place. Alt+Home loads the home page as a new
        // navigation, which drops the forward history.
        ui.Key(Keys.Alt | Keys.Left);
        Assert.Equal("https://muse.ai/", address.Text);
        Assert.True(forward.Enabled);
        forward.PerformClick();
        Assert.Equal("https://muse.ai/library", address.Text);

        ui.Key(Keys.F5);
        Assert.Equal("https://muse.ai/library", address.Text);
        ui.Key(Keys.Alt | Keys.Home);
        Assert.Equal("https://muse.ai/", address.Text);
        Assert.False(forward.Enabled);
    }

    [Fact]
    public void WebGuardKeepsTheViewOnWebAddressesAndNewWindowsInIt()
    {
        using var ui = new Ui();
        var web = ui.Field<WebView2>("_web");
        Ui.Pump(() => web.CoreWebView2 is not null);
        var core = web.CoreWebView2;
        Assert.False(core.Settings.AreDevToolsEnabled);
        Assert.False(core.Settings.AreHostObjectsAllowed);

        // A file: address is refused, and the view stays on the home page.
        core.Navigate("file:///etc/passwd");
        Assert.Equal("https://muse.ai/", core.Source);

        // What a page's window.open would raise.
        var newWindow = typeof(CoreWebView2).GetField("NewWindowRequested", BindingFlags.NonPublic | BindingFlags.Instance)!;
        // A javascript: target is swallowed and leaves the view on the home page, while a web
        // address opens in the same view. In both cases Handled is set, so no separate window
        // appears.
        foreach (var (uri, expected) in new[] { ("javascript:alert(1)", "https://muse.ai/"), ("https://muse.ai/shared", "https://muse.ai/shared") })
        {
            var args = (CoreWebView2NewWindowRequestedEventArgs)Activator.CreateInstance(
                typeof(CoreWebView2NewWindowRequestedEventArgs), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { uri }, null)!;
            ((Delegate)newWindow.GetValue(core)!).DynamicInvoke(core, args);
            Assert.True(args.Handled);
            Assert.Equal(expected, core.Source);
        }
    }

    [Fact]
    public void TrayPausesTheBridgeAndQuitStopsIt()
    {
        using var ui = new Ui();
        // The token is read from the bridge-token file in the data folder, just as a client would
        // read it.
        var token = File.ReadAllText(Path.Combine(ui.DataDir, "bridge-token"));
        Assert.Equal(200, Ui.Call("Bearer " + token));

        ui.TrayItem("Pause bridge").PerformClick();
        Assert.Equal("DeskBridge — bridge paused", ui.Tray.Text);
        // A paused bridge answers 503. Quit disposes the form and stops the listener, so a later
        // connection attempt throws SocketException.
        Assert.Equal(503, Ui.Call("Bearer " + token));
        ui.TrayItem("Resume bridge").PerformClick();
        Assert.Equal(200, Ui.Call("Bearer " + token));

        ui.TrayItem("Quit DeskBridge").PerformClick();
        Assert.True(ui.Form.IsDisposed);
        Assert.Throws<SocketException>(() => Ui.Call("Bearer " + token));
    }

    [Fact]
    public void ClosingHidesToTheTrayAndTellsSoOnce()
    {
        using var ui = new Ui();
        // Close only hides the form. The one-time tip flag is saved to settings and the balloon
        // title is set.
        ui.Form.Close();
        Assert.False(ui.Form.IsDisposed);
        Assert.False(ui.Form.Visible);
        Assert.True(AppSettings.Load(ui.DataDir).CloseToTrayTipShown);
        Assert.Equal("DeskBridge is still running", ui.Tray.BalloonTipTitle);
    }

    [Fact]
    public void BridgeStatusShowsTheLastRejectedCallAndCopiesTheTokenForAMinute()
    {
        using var ui = new Ui();
        var bridge = ui.Field<BridgeServer>("_bridge");
        // A rejected call gives the status dialog a last failure to report.
        Assert.Equal(401, Ui.Call("Bearer {{DESKBRIDGE_TOKEN}}"));

        string body = "";
        Ui.OnNextDialog(dialog =>
        {
            body = dialog.Controls.OfType<Label>().Single().Text;
            dialog.Controls.OfType<Button>().Single(b => b.Text == "Copy token").PerformClick();
        });
        ui.TrayItem("Bridge status").PerformClick();
        Assert.Contains("Bridge: running", body);
        Assert.Contains($"http://127.0.0.1:{BridgeServer.Port}", body);
        Assert.Contains(bridge.ExpectedTokenFingerprint, body);
        Assert.Contains("reason: surrogate_received, received fingerprint: " + bridge.LastAuthFailureReceivedFingerprint, body);
        Assert.Equal(bridge.Token, Clipboard.GetText());

        // The minute is up: the token is cleared, but not something copied since.
        var tick = typeof(System.Windows.Forms.Timer).GetMethod("OnTick", BindingFlags.NonPublic | BindingFlags.Instance)!;
        var timer = ui.Field<System.Windows.Forms.Timer>("_clipboardTimer");
        // Text copied after the token is left in place; only a clipboard still holding the token
        // is cleared.
        Clipboard.SetText("something else");
        tick.Invoke(timer, new object[] { EventArgs.Empty });
        Assert.Equal("something else", Clipboard.GetText());
        Clipboard.SetText(bridge.Token);
        tick.Invoke(timer, new object[] { EventArgs.Empty });
        Assert.NotEqual(bridge.Token, Clipboard.GetText());
    }

    [Fact]
    public void AutoStartBoxWritesTheRunEntryAndShowsWhatTheRegistryHolds()
    {
        // Starting with no Run entry means the first pass expects an unchecked box.
        AutoStart.Set(false);
        using var ui = new Ui();
        foreach (var want in new[] { true, false })
        {
            bool shown = !want;
            // On each pass the box first shows what the registry holds, which is the opposite of
            // want, and then checking or clearing it writes or removes the Run entry.
            Ui.OnNextDialog(dialog =>
            {
                var box = dialog.Controls.OfType<CheckBox>().Single();
                shown = box.Checked;
                box.Checked = want;
            });
            ui.TrayItem("Bridge status").PerformClick();
            Assert.Equal(!want, shown);
            Assert.Equal(want, AutoStart.IsEnabled());
        }
    }

    [Fact]
    public void SetupOpensOnceByItselfAfterTheFirstShowWithItsChecks()
    {
        // This data folder records that setup has not been shown yet.
        var dataDir = Ui.NewDataDir(setupShown: false);
        int rows = 0;
        Ui.OnNextDialog(dialog =>
        {
            var panel = Ui.Get<Panel>(dialog, "_rows");
            // Five checks at three labels each make 15 controls, so dividing by three gives the
            // row count.
            Ui.Pump(() => panel.Controls.Count == 15);
            rows = panel.Controls.Count / 3;
        });
        using (new Ui(dataDir)) Ui.Pump(() => rows > 0);
        Assert.Equal(5, rows);
        // The flag is saved, so the setup window does not open by itself again.
        Assert.True(AppSettings.Load(dataDir).SetupWizardShown);
    }

    [Fact]
    public void WindowPlaceComesBackWhileItIsOnAScreen()
    {
        var dataDir = Ui.NewDataDir();
        var place = new Rectangle(120, 90, 800, 500);
        // Bounds set in one session are saved to window.json and restored in the next.
        using (var ui = new Ui(dataDir)) ui.Form.Bounds = place;
        using (var ui = new Ui(dataDir)) Assert.Equal(place, ui.Form.Bounds);

        var path = Path.Combine(dataDir, "window.json");
        var saved = JsonDocument.Parse(File.ReadAllText(path)).RootElement;
        Assert.Equal(800, saved.GetProperty("Bounds").GetProperty("Width").GetInt32());
        // Saved bounds that lie off every screen are ignored, so the form does not open at 30000.
        File.WriteAllText(path, "{\"Bounds\":{\"X\":30000,\"Y\":30000,\"Width\":800,\"Height\":500},\"Maximized\":false}");
        using (var ui = new Ui(dataDir)) Assert.NotEqual(30000, ui.Form.Left);
    }

    [Fact]
    public void LegacyMuseDesktopFolderIsCopiedAcrossAndARelativeDataDirIsIgnored()
    {
        var parent = Ui.NewDataDir(setupShown: false);
        var legacy = Directory.CreateDirectory(Path.Combine(parent, "MuseDesktop")).FullName;
        // A fixed token of the required 64-character length, used to recognise the copied file.
        var token = new string('7', 64);
        File.WriteAllText(Path.Combine(legacy, "bridge-token"), token);
        Directory.CreateDirectory(Path.Combine(legacy, "WebView2", "Default"));
        // XDG_DATA_HOME moves the per-user data root to parent, and the relative data-folder
        // argument is ignored in favour of that default.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", parent);
        try
        {
            using var ui = new Ui("relative/data", startHidden: true);
            Assert.Equal(token, ui.Field<BridgeServer>("_bridge").Token);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        }
        // The legacy files, including the WebView2 profile folders, are copied into the DeskBridge
        // folder. The legacy copy is kept, and the temporary .migrating folder is gone.
        Assert.Equal(token, File.ReadAllText(Path.Combine(parent, "DeskBridge", "bridge-token")));
        Assert.True(Directory.Exists(Path.Combine(parent, "DeskBridge", "WebView2", "Default")));
        Assert.True(File.Exists(Path.Combine(legacy, "bridge-token")));
        Assert.False(Directory.Exists(Path.Combine(parent, "DeskBridge.migrating")));
    }
}
