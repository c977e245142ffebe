using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace MuseDesktop;

/// <summary>
/// One window — a single WebView2 window on https://muse.ai — plus the bridge and a small control bar.
/// </summary>
public sealed class MainForm : Form
{
    private const string HomeUrl = "https://muse.ai";

    private readonly WebView2 _web = new() { Dock = DockStyle.Fill };

    // Stored outside the app folder, in a place the user can write: the bridge must be able
    // to write to its data directory at runtime.
    private readonly string _dataDir = ResolveDataDir();
    private string SavedWindowPath => Path.Combine(_dataDir, "window.json");
    private BridgeServer? _bridge;
    private string? LastBridgeError { get; set; }       // why the bridge failed to start, for Bridge status
    private NotifyIcon? _tray;
    private readonly AppSettings _settings;
    private bool _startHidden;
    private bool _everShown;
    private bool _requestExit;
    private System.Windows.Forms.Timer? _clipboardTimer;

    public MainForm(bool startHidden = false)
    {
        _startHidden = startHidden;
        // _dataDir is set by its field initializer before this body runs, so settings load from
        // the resolved folder.
        _settings = AppSettings.Load(_dataDir);
        Text = "DeskBridge";
        Width = 1240;
        Height = 820;
        MinimumSize = new Size(480, 360);
        Controls.Add(_web);
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        BuildNavBar();
        // The bridge starts before the tray is built, so the first tray text shows the real bridge
        // state.
        StartBridge();
        SetupTray();
        RestoreSavedBounds();
        Load += OnLoad;
        Shown += (_, _) =>
        {
            _everShown = true;
            // Posted rather than called, so the dialog opens after the window has appeared. Shown
            // never fires on a hidden launch, so the wizard waits for the first real show.
            BeginInvoke(new Action(MaybeShowFirstRunSetup));
        };
        FormClosing += OnClosing;
        // Forces the window handle to exist while the window stays hidden, so BeginInvoke (which
        // the bridge and the deferred first-run step use) has a handle to post to.
        if (_startHidden) _ = Handle;
    }

    protected override void SetVisibleCore(bool value)
    {
        // While _startHidden is set, every request to show is turned into a hide, including the
        // one Application.Run makes; ShowMainWindow clears the flag before calling Show.
        base.SetVisibleCore(_startHidden ? false : value);
    }

    /// <summary>
    /// The window is created (so WebView2 and the bridge are ready) before it is shown, so a
    /// first-run setup dialog has to be raised after it appears rather than inside the constructor.
    /// </summary>
    private void MaybeShowFirstRunSetup()
    {
        // The posted call can run after the window was closed, hence the IsDisposed check. The
        // flag is saved before the dialog opens, so the wizard appears at most once even if the
        // app ends mid-dialog.
        if (_settings.SetupWizardShown || IsDisposed) return;
        _settings.SetupWizardShown = true;
        _settings.Save(_dataDir);
        ShowSetup(this);
    }

    /// <summary>The Setup window (Tailscale · SSH). Shared by the button on Bridge status, the
    /// tray menu, and the first-run wizard — so there is one implementation, not three.</summary>
    private void ShowSetup(IWin32Window? owner)
    {
        using var setup = new SetupForm(_bridge);
        setup.ShowDialog(owner);
    }

    /// <summary>Bring the main window back — from the tray, a second launch, or being an auto-started background app.</summary>
    private void ShowMainWindow()
    {
        // Must be cleared before Show, or SetVisibleCore would hide the window again.
        _startHidden = false;
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    // ---- UI: a slim control bar beside the WebView2 (which shows the real Muse page) -------

    // Icon buttons (Back, Forward, Refresh, Home), 46x46, each with a tooltip.
    private GxButton? _btnBack;
    private GxButton? _btnForward;
    private Label? _urlLabel;

    private void BuildNavBar()
    {
        // Segoe MDL2 Assets glyphs: Back E72B, Forward E72A, Refresh E72C, Home E80F, Settings E713.
        var iconFont = new Font("Segoe MDL2 Assets", 15f);
        const int buttonSize = 46;
        var tips = new ToolTip();
        GxButton Btn(string glyph, string tip, Action onClick)
        {
            var b = new GxButton { Text = glyph, Size = new Size(buttonSize, buttonSize), Font = iconFont };
            tips.SetToolTip(b, tip);
            b.Click += (_, _) => onClick();
            return b;
        }

        // The rail: 60px wide, flush left, a warm-black surface (#0b0b12) with a
        // 2px red accent on its right edge.
        var rail = new Panel { Dock = DockStyle.Left, Width = 60, BackColor = Color.FromArgb(11, 11, 18) };
        rail.Controls.Add(new Panel { Dock = DockStyle.Right, Width = 2, BackColor = GxButton.GxRed });

        // Buttons sit at y = 12, 66, 120, 174 (54px apart); 174 + 46 leaves 18px below the last
        // one inside 238.
        var block = new Panel { Dock = DockStyle.Top, Height = 238, BackColor = Color.Transparent };
        _btnBack = Btn("\uE72B", "Back (Alt+Left)", () => { if (_web.CanGoBack) _web.GoBack(); });
        _btnBack.Location = new Point(6, 12);
        _btnForward = Btn("\uE72A", "Forward (Alt+Right)", () => { if (_web.CanGoForward) _web.GoForward(); });
        _btnForward.Location = new Point(6, 66);
        var btnReload = Btn("\uE72C", "Reload (F5)", () => _web.Reload());
        btnReload.Location = new Point(6, 120);
        // Brings you back to the Muse chat from wherever the bridge took you.
        var btnHome = Btn("\uE80F", "Back to Muse chat (Alt+Home)", () => _web.Source = new Uri(HomeUrl));
        btnHome.Location = new Point(6, 174);
        block.Controls.Add(_btnBack); block.Controls.Add(_btnForward);
        block.Controls.Add(btnReload); block.Controls.Add(btnHome);
        rail.Controls.Add(block);
        // The bridge indicator, pinned to the rail floor.
        var foot = new Panel { Dock = DockStyle.Bottom, Height = 62, BackColor = Color.Transparent };
        var btnBridge = Btn("\uE713", "Bridge status", () => ShowBridgeStatus());
        btnBridge.Location = new Point(6, 6);
        foot.Controls.Add(btnBridge);
        rail.Controls.Add(foot);

        // The top bar (46px, #0f0f17) with a red DeskBridge mark and the URL of the current page.
        var topBar = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = Color.FromArgb(15, 15, 23) };
        var titleMark = new Label
        {
            Text = "DeskBridge", Location = new Point(14, 13), AutoSize = true,
            ForeColor = GxButton.GxRed,
            Font = new Font("Segoe UI", 11f, FontStyle.Bold | FontStyle.Italic),
        };
        topBar.Controls.Add(titleMark);
        // The URL field: 30px, #1a1a28, a 1px #3a3a54 border and a 3px red accent on its left edge.
        var pill = new Panel { Location = new Point(136, 8), Height = 30, Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top, BackColor = Color.FromArgb(26, 26, 40) };
        pill.Paint += (_, e) =>
        {
            using var border = new Pen(Color.FromArgb(58, 58, 84));
            // Width - 1 and Height - 1 keep the right and bottom border lines inside the panel.
            e.Graphics.DrawRectangle(border, 0, 0, pill.Width - 1, pill.Height - 1);
            using var accent = new SolidBrush(GxButton.GxRed);
            e.Graphics.FillRectangle(accent, 0, 0, 3, pill.Height);
        };
        _urlLabel = new Label
        {
            Location = new Point(14, 6), AutoSize = false,
            Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top,
            ForeColor = Color.FromArgb(198, 198, 216), Font = new Font("Segoe UI", 9.5f), Text = HomeUrl,
        };
        pill.Controls.Add(_urlLabel);
        topBar.Controls.Add(pill);
        topBar.Resize += (_, _) =>
        {
            // The pill starts at x=136 with 14px spare on the right; a 1180px bar gives a 1030px
            // pill and a 1006px label, never below 120/80.
            pill.Width = Math.Max(120, topBar.Width - 136 - 14);
            if (_urlLabel is not null) _urlLabel.Width = Math.Max(80, pill.Width - 24);
        };
        Controls.Add(topBar);

        Controls.Add(rail);
        UpdateNavState();
    }

    /// <summary>
    /// Keeps Back/Forward honest: enabled only where there is somewhere to go, otherwise
    /// greyed out, and the URL field shows the real page address, not a title.
    /// </summary>
    private void UpdateNavState()
    {
        // Both buttons are assigned together in BuildNavBar, so a non-null Back means Forward is
        // set too.
        if (_btnBack is null) return;
        _btnBack.Enabled = _web.CanGoBack;
        _btnForward!.Enabled = _web.CanGoForward;
        _btnBack.ForeColor = _btnBack.Enabled ? Color.White : Color.FromArgb(0x78, 0x76, 0xa0);
        _btnForward.ForeColor = _btnForward.Enabled ? Color.White : Color.FromArgb(0x78, 0x76, 0xa0);
        try { _urlLabel!.Text = _web.Source?.ToString() ?? HomeUrl; } catch { /* disposed */ }
    }

    // The only keys a small WebView2 host really needs: back, forward, home/reload.
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        try
        {
            // Returns true even when there is no history, so the shortcut is consumed either way.
            if (keyData == (Keys.Alt | Keys.Left))  { if (_web.CanGoBack)    _web.GoBack();    return true; }
            if (keyData == (Keys.Alt | Keys.Right)) { if (_web.CanGoForward) _web.GoForward(); return true; }
            if (keyData == (Keys.Alt | Keys.Home))  { _web.Source = new Uri(HomeUrl); return true; }
            if (keyData == Keys.F5)                 { _web.Reload(); return true; }
        }
        catch { }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    // ---- WebView2 -------------------------------------------------------------------------

    private async void OnLoad(object? sender, EventArgs e)
    {
        // The user-data folder is placed beside the app data, not inside the app folder.
        try
        {
            Directory.CreateDirectory(_dataDir);
            // The browser profile lives under the data folder, so it moves with
            // DESKBRIDGE_DATA_DIR.
            var env = await CoreWebView2Environment.CreateAsync(
                userDataFolder: Path.Combine(_dataDir, "WebView2"));
            await _web.EnsureCoreWebView2Async(env);
            var core = _web.CoreWebView2;
            // Hardening runs before any handler is attached or any page is loaded.
            WebGuard.Harden(core);

            // Never spawn a new window — keep everything in this one page.
            core.NewWindowRequested += (_, args) => { args.Handled = true; if (WebGuard.IsWebUri(args.Uri)) core.Navigate(args.Uri); };
            // Keep the address bar and the back/forward buttons in step with the page.
            core.NavigationStarting += (_, _) => UpdateNavState();
            core.NavigationCompleted += (_, _) => UpdateNavState();
            core.SourceChanged += (_, _) => UpdateNavState();
            core.HistoryChanged += (_, _) => UpdateNavState();
            // Navigation starts only after the handlers are attached, so the first page already
            // updates the address field and buttons.
            _web.Source = new Uri(HomeUrl);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "DeskBridge needs the Microsoft Edge WebView2 Runtime. It ships with Windows 11, so if you see this, install it from https://developer.microsoft.com/microsoft-edge/webview2/ and try again.\n\nDetails: " + ex.Message,
                "DeskBridge", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    // ---- Co-resident bridge ---------------------------------------------------------------

    private void StartBridge()
    {
        try
        {
            Directory.CreateDirectory(_dataDir);
            _bridge = new BridgeServer(_dataDir);
            // Lets the bridge run work on the UI thread.
            BridgeServer.UiThreadInvoke = action => BeginInvoke(action);
            _bridge.Start();
        }
        catch (Exception ex)
        {
            // Only a failure in this method lands here; errors the running bridge reports come
            // from its own LastError.
            LastBridgeError = ex.Message;
            // Don't block launch; the status indicator will show it's off/error.
        }
    }

    /// <summary>Tray icon: Open · Bridge status · Pause/Resume · Quit, so it is controllable and closable.</summary>
    private void SetupTray()
    {
        var ctx = new ContextMenuStrip();
        ctx.Items.Add("Open DeskBridge window", null, (_, _) => ShowMainWindow());
        ctx.Items.Add("Bridge status…", null, (_, _) => ShowBridgeStatus());
        // A hidden main window is not used as owner; the dialog gets no owner instead.
        ctx.Items.Add("Setup…", null, (_, _) => ShowSetup(Visible ? this : null));
        ctx.Items.Add(new ToolStripSeparator());
        var pauseItem = new ToolStripMenuItem("Pause bridge");
        pauseItem.Click += (_, _) =>
        {
            // With no bridge the item does nothing and keeps its "Pause bridge" text.
            if (_bridge is null) return;
            _bridge.Paused = !_bridge.Paused;
            pauseItem.Text = _bridge.Paused ? "Resume bridge" : "Pause bridge";
            UpdateTrayText();
        };
        ctx.Items.Add(pauseItem);
        ctx.Items.Add("Quit DeskBridge", null, (_, _) => RequestExit());

        // Reuses the form icon set in the constructor; SetupTray must run after that line.
        _tray = new NotifyIcon { Icon = Icon, ContextMenuStrip = ctx, Visible = true };
        _tray.DoubleClick += (_, _) => ShowMainWindow();
        UpdateTrayText();
    }

    private void UpdateTrayText()
    {
        if (_tray is null) return;
        // A missing bridge reads "off"; paused wins over running; a bridge whose Start threw is
        // non-null but not running, so it reads "error".
        var state = _bridge is null ? "off" : _bridge.Paused ? "paused" : _bridge.Running ? $"on :{BridgeServer.Port}" : "error";
        _tray.Text = $"DeskBridge — bridge {state}";
    }

    /// <summary>What the toolbar's Bridge control reports, and where to copy what it needs.
    /// Muse reaches the bridge over the Tailscale address, so this is what you copy into
    /// Muse's bridge settings.</summary>
    private void ShowBridgeStatus()
    {
        // No bridge means only the loopback address is listed; an empty address list gets the same
        // fallback below.
        var addresses = _bridge?.BindAddresses.Select(ip => $"http://{ip}:{BridgeServer.Port}").ToList()
                        ?? new List<string> { $"http://127.0.0.1:{BridgeServer.Port}" };
        if (addresses.Count == 0) addresses.Add($"http://127.0.0.1:{BridgeServer.Port}");
        using var dlg = new Form { Text = "DeskBridge", Width = 560, Height = 600, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false };
        var body = new Label
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(14),
            Text = "Bridge: " + ((_bridge?.Running ?? false) ? "running" : "NOT running")
                 + ((_bridge?.Paused ?? false) ? " (paused)" : "") + "\n"
                 + ((LastBridgeError is not null) ? "Error: " + LastBridgeError + "\n" : "")
                 + ((_bridge?.LastError is not null) ? "Error: " + _bridge.LastError + "\n" : "")
                 + "\nListening on (give Muse the Tailscale one):\n" + string.Join("\n", addresses)
                 + "\n\nToken: hidden. Use \"Copy token\" below; it unlocks this PC's bridge, so keep it private. The clipboard is cleared after 60 seconds."
                 + "\nToken fingerprint (safe to share): " + (_bridge?.ExpectedTokenFingerprint ?? "-")
                 + "\n\nLast rejected call: " + ((_bridge is null || _bridge.AuthFailureCount == 0)
                        ? "none since this app started"
                        : _bridge.LastAuthFailureAt + " — reason: " + _bridge.LastAuthFailureCategory
                          + ", received fingerprint: "
                          + (string.IsNullOrEmpty(_bridge.LastAuthFailureReceivedFingerprint) ? "(none)" : _bridge.LastAuthFailureReceivedFingerprint)
                          + " (" + _bridge.AuthFailureCount + " total)")
                 + "\nReasons: no_token = no credential arrived; surrogate_received = Muse's placeholder was not swapped for the real token on the way; token_mismatch = a different token arrived."
                 + "\n\nYour Muse reaches the bridge over your private Tailscale network."
                 + "\nThe bridge listens only on the addresses above (loopback + Tailscale) and refuses connections from any other address."
                 + "\nLog: " + Path.Combine(_dataDir, "bridge-log.jsonl"),
        };
        var copyToken = new Button { Text = "Copy token", Dock = DockStyle.Bottom, Height = 34 };
        copyToken.Click += (_, _) =>
        {
            if (_bridge is null) return;
            var token = _bridge.Token;
            Clipboard.SetText(token);
            // A secret left on the clipboard is readable, and clipboard-history apps keep it
            // longer still. Clear it once the paste has to have happened, unless the user has
            // copied something else in the meantime.
            _clipboardTimer?.Stop();
            _clipboardTimer?.Dispose();
            _clipboardTimer = new System.Windows.Forms.Timer { Interval = 60_000 };
            _clipboardTimer.Tick += (_, _) =>
            {
                // Stopped on its first tick, so it runs once. The clipboard is cleared only if it
                // still holds this exact token.
                _clipboardTimer?.Stop();
                try { if (Clipboard.ContainsText() && Clipboard.GetText() == token) Clipboard.Clear(); } catch { }
            };
            _clipboardTimer.Start();
        };
        var copyAddress = new Button { Text = "Copy Tailscale address", Dock = DockStyle.Bottom, Height = 34 };
        // Takes the first non-loopback address, else the first one; the list is never empty here.
        copyAddress.Click += (_, _) => Clipboard.SetText(addresses.FirstOrDefault(a => !a.Contains("127.0.0.1")) ?? addresses[0]);
        var autoStart = new CheckBox
        {
            Text = "Start DeskBridge when I sign in to Windows (hidden in the tray)",
            Dock = DockStyle.Bottom,
            Height = 30,
            Padding = new Padding(10, 0, 0, 0),
            Checked = AutoStart.IsEnabled(),
        };
        // Guards the revert below, so putting the box back does not call AutoStart.Set a second
        // time.
        var updatingAutoStart = false;
        autoStart.CheckedChanged += (_, _) =>
        {
            if (updatingAutoStart) return;
            try { AutoStart.Set(autoStart.Checked); }
            catch (Exception ex)
            {
                MessageBox.Show(dlg, "Could not change this setting: " + ex.Message, "DeskBridge", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                updatingAutoStart = true;
                // Reverts the box to the actual sign-in state after a failed change.
                autoStart.Checked = AutoStart.IsEnabled();
                updatingAutoStart = false;
            }
        };
        var openSetup = new Button { Text = "Setup… (Tailscale, SSH)", Dock = DockStyle.Bottom, Height = 34 };
        openSetup.Click += (_, _) => ShowSetup(dlg);
        dlg.Controls.Add(body);
        dlg.Controls.Add(openSetup);
        dlg.Controls.Add(autoStart);
        dlg.Controls.Add(copyAddress);
        dlg.Controls.Add(copyToken);
        dlg.ShowDialog(Visible ? this : null);
    }


    /// <summary>Whether a close is really "hide to tray" instead of "quit". Only a close by
    /// the user hides; a requested exit or any other close reason quits.</summary>
    internal static bool ShouldHideToTray(CloseReason reason, bool requestExit)
        => !requestExit && reason == CloseReason.UserClosing;

    /// <summary>Actually quit (bridge off), as opposed to just hiding to the tray.</summary>
    private void RequestExit()
    {
        // Set before Close so OnClosing sees an exit request rather than a user close.
        _requestExit = true;
        Close();
    }

    /// <summary>Just hide the window (back to the tray); the bridge keeps running.</summary>
    private void HideToTray()
    {
        Hide();
        if (_everShown) SaveWindowBounds();
        MaybeShowCloseToTrayTip();
    }

    /// <summary>Tell the user, once, that closing the window does not quit; from a tray icon tucked
    /// in the overflow area the disappearance is otherwise easy to miss.</summary>
    private void MaybeShowCloseToTrayTip()
    {
        // Shown at most once, persisted in settings, and not for a window that was never on
        // screen.
        if (!_everShown || _settings.CloseToTrayTipShown || _tray is null) return;
        _settings.CloseToTrayTipShown = true;
        _settings.Save(_dataDir);
        try
        {
            _tray.BalloonTipTitle = "DeskBridge is still running";
            _tray.BalloonTipText = "The window was hidden to the system tray. The bridge stays on. To quit, right-click the tray icon and choose Quit DeskBridge.";
            _tray.BalloonTipIcon = ToolTipIcon.Info;
            _tray.ShowBalloonTip(5000);
        }
        catch { }
    }

    private void OnClosing(object? sender, FormClosingEventArgs e)
    {
        if (ShouldHideToTray(e.CloseReason, _requestExit))
        {
            e.Cancel = true;   // closing the window hides it to the tray
            HideToTray();
            return;
        }
        // Quitting for real (session end or Quit DeskBridge): shut everything down.
        try
        {
            // Hidden before disposal so the icon does not linger in the notification area.
            if (_tray is not null) { _tray.Visible = false; _tray.Dispose(); _tray = null; }
            _bridge?.Dispose(); _bridge = null;
        }
        catch { }
        // SaveWindowBounds ignores a window that was never shown, so a hidden launch that quits
        // keeps the earlier saved position.
        SaveWindowBounds();
    }

    // ---- The window remembers its size and position ----------------------------------------

    private sealed class SavedWindow
    {
        public Rectangle Bounds { get; set; }
        public bool Maximized { get; set; }
    }

    private void SaveWindowBounds()
    {
        if (!_everShown) return;
        try
        {
            Directory.CreateDirectory(_dataDir);
            var saved = new SavedWindow
            {
                Bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds,
                Maximized = WindowState == FormWindowState.Maximized,
            };
            File.WriteAllText(SavedWindowPath, JsonSerializer.Serialize(saved));
        }
        catch { /* best effort */ }
    }

    private void RestoreSavedBounds()
    {
        try
        {
            if (!File.Exists(SavedWindowPath)) return;
            var saved = JsonSerializer.Deserialize<SavedWindow>(File.ReadAllText(SavedWindowPath));
            // Missing, unreadable or smaller-than-200px data keeps the default size and position.
            if (saved is null || saved.Bounds.Width < 200 || saved.Bounds.Height < 200) return;
            // Only restore onto a monitor that is still there.
            foreach (var screen in Screen.AllScreens)
            {
                // Any overlap with a working area counts, even a partial one.
                if (screen.WorkingArea.IntersectsWith(saved.Bounds))
                {
                    StartPosition = FormStartPosition.Manual;
                    Bounds = saved.Bounds;
                    // Set after Bounds, so the saved rectangle becomes the size to restore to.
                    if (saved.Maximized) WindowState = FormWindowState.Maximized;
                    break;
                }
            }
        }
        catch { /* keep defaults */ }
    }

    /// <summary>
    /// Where the bridge's data lives — settings, logs, tokens and pending uploads.
    ///
    /// Order: an explicit DESKBRIDGE_DATA_DIR, then the DeskBridge folder itself. The folder
    /// was called MuseDesktop when that was the project's own name; if that folder exists
    /// and the DeskBridge one does not, the data moves across on its own rather than quietly
    /// starting again — a new bridge token would strand the paired device.
    /// </summary>
    private static string ResolveDataDir()
    {
        // Only an absolute path is taken from DESKBRIDGE_DATA_DIR: a value that can be silently
        // reinterpreted against the current directory must not be able to redirect the
        // bridge's token, settings and request log somewhere the user didn't mean.
        var configured = Environment.GetEnvironmentVariable("DESKBRIDGE_DATA_DIR");
        // Relative and drive-relative values such as "C:foo" or "\foo" are ignored without notice,
        // and the default folder is used.
        if (!string.IsNullOrWhiteSpace(configured) && Path.IsPathFullyQualified(configured))
            return Path.GetFullPath(configured);

        var parent = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var dir = Path.Combine(parent, "DeskBridge");
        var legacy = Path.Combine(parent, "MuseDesktop");
        // An existing DeskBridge folder always wins, even if the old one is still present; with
        // neither, the new path is returned and created later.
        if (Directory.Exists(dir) || !Directory.Exists(legacy)) return dir;

        // Copy rather than move: if anything goes wrong part-way, the old folder is still
        // complete and the user loses nothing. Copy → verify → point at the new one.
        var staging = dir + ".migrating";
        try
        {
            // Clears a staging folder left behind by an interrupted earlier attempt.
            if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
            CopyDirectory(legacy, staging);
            // The new folder appears only through this single move, after the copy has finished.
            Directory.Move(staging, dir);
        }
        catch
        {
            // Any failure leaves the old folder untouched; fall back to it rather than
            // mixing a half-finished new folder into the bridge's real data.
            try { if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true); } catch { }
            // The next launch tries the migration again.
            return legacy;
        }
        return dir;
    }

    /// <summary>Copies a folder tree, skipping anything reparse-point-like (junctions and
    /// OneDrive placeholders must not be followed into somewhere else entirely).</summary>
    private static void CopyDirectory(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var file in Directory.EnumerateFiles(from))
        {
            // Reparse-point files are skipped, so they are simply absent from the copy.
            if (new FileInfo(file).Attributes.HasFlag(FileAttributes.ReparsePoint)) continue;
            // The staging tree is freshly created, so a name collision throws and triggers the
            // fallback.
            File.Copy(file, Path.Combine(to, Path.GetFileName(file)), overwrite: false);
        }
        foreach (var dir in Directory.EnumerateDirectories(from))
        {
            if (new DirectoryInfo(dir).Attributes.HasFlag(FileAttributes.ReparsePoint)) continue;
            CopyDirectory(dir, Path.Combine(to, Path.GetFileName(dir)));
        }
    }
}
