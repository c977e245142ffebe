/*
 * Shows the result of the setup checks as rows of state word, title and detail, and lets the user
 * rerun the checks or open the Tailscale download page. The checks run once when the window is
 * first shown and again on each "Check again" click. RunChecks runs SetupChecks off the UI thread
 * and hands the list to Fill, which rebuilds the rows panel. RenderSnapshot reuses Fill and then
 * paints the control tree into a PNG without ever showing the window.
 */
using System.Diagnostics;

namespace MuseDesktop;

/// <summary>The Setup window (Tailscale · SSH): SetupChecks' rows with their state and detail.</summary>
internal sealed class SetupForm : Form
{
    /// <summary>
    /// May be null; it is passed as-is to SetupChecks.Run on every check.
    /// </summary>
    private readonly BridgeServer? _bridge;
    /// <summary>
    /// Fill places its labels at absolute positions here, and AutoScroll lets a long list scroll.
    /// </summary>
    private readonly Panel _rows = new() { Dock = DockStyle.Fill, AutoScroll = true };
    private readonly Button _checkAgain = new() { Text = "Check again", Width = 120, Height = 32 };

    public SetupForm(BridgeServer? bridge)
    {
        _bridge = bridge;
        Text = "DeskBridge setup — Tailscale · SSH";
        ClientSize = new Size(640, 500);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.FromArgb(15, 15, 23);
        ForeColor = Color.FromArgb(198, 198, 216);
        Font = new Font("Segoe UI", 9.5f);

        var header = new Label
        {
            Dock = DockStyle.Top, Height = 52, Padding = new Padding(14, 0, 14, 0),
            TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.White,
            Font = new Font("Segoe UI", 12f, FontStyle.Bold),
            Text = "Is this PC ready to pair with your Muse?",
        };
        var accent = new Panel { Dock = DockStyle.Top, Height = 2, BackColor = GxButton.GxRed };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, Padding = new Padding(10, 8, 10, 0) };
        var getTailscale = new Button { Text = "Get Tailscale", Width = 120, Height = 32 };
        foreach (var b in new[] { _checkAgain, getTailscale })
        {
            b.FlatStyle = FlatStyle.Flat;
            b.ForeColor = Color.White;
            buttons.Controls.Add(b);
        }
        _checkAgain.Click += async (_, _) => await RunChecks();
        getTailscale.Click += (_, _) => OpenTailscaleDownload();
        // Placeholder until the first run finishes, when Fill clears it.
        _rows.Controls.Add(new Label { Text = "Checking…", Location = new Point(14, 14), AutoSize = true });

        // Docking is applied to the last-added control first, so the fill panel added first gets
        // only the space left after the header, accent line and button strip.
        Controls.Add(_rows);
        Controls.Add(buttons);
        Controls.Add(accent);
        Controls.Add(header);
        // Running on Shown rather than in the constructor lets the window appear with "Checking…"
        // before the results arrive.
        Shown += async (_, _) => await RunChecks();
    }

    /// <summary>The checks shell out to tailscale.exe and probe a port, so they run off the UI thread.</summary>
    private async Task RunChecks()
    {
        // Disabling the button stops clicks from starting overlapping runs; finally re-enables it
        // unless the window was closed in the meantime.
        _checkAgain.Enabled = false;
        // After the await, execution resumes on the UI thread, so Fill may touch controls
        // directly.
        try { Fill(await Task.Run(() => SetupChecks.Run(_bridge))); }
        finally { if (!IsDisposed) _checkAgain.Enabled = true; }
    }

    private void Fill(List<CheckItem> items)
    {
        // The window can be closed while the checks are still running, and then there are no
        // controls left to fill.
        if (IsDisposed) return;
        // Suspending layout means clearing the panel and adding three labels per item cause a
        // single layout pass.
        _rows.SuspendLayout();
        _rows.Controls.Clear();
        // Each row is 76 pixels tall: the state word and title sit at y, and the detail sits at y
        // + 22 and is 48 high. Five items start at y = 10, 86, 162, 238 and 314.
        int y = 10;
        foreach (var item in items)
        {
            // Any state other than Ok or Warn is shown as MISSING in red.
            var (word, colour) = item.State switch
            {
                CheckState.Ok => ("OK", Color.FromArgb(72, 200, 120)),
                CheckState.Warn => ("WARN", Color.FromArgb(240, 180, 60)),
                _ => ("MISSING", GxButton.GxRed),
            };
            _rows.Controls.Add(new Label
            {
                Text = word, ForeColor = colour, Location = new Point(14, y), Size = new Size(80, 20),
                Font = new Font(Font, FontStyle.Bold),
            });
            _rows.Controls.Add(new Label
            {
                Text = item.Title, ForeColor = Color.White, Location = new Point(100, y), Size = new Size(510, 20),
                Font = new Font(Font, FontStyle.Bold),
            });
            _rows.Controls.Add(new Label { Text = item.Detail, Location = new Point(100, y + 22), Size = new Size(510, 48) });
            y += 76;
        }
        _rows.ResumeLayout();
    }

    private void OpenTailscaleDownload()
    {
        // UseShellExecute hands the address to the shell, which opens it in the default browser.
        try { Process.Start(new ProcessStartInfo(SetupChecks.TailscaleDownloadUrl) { UseShellExecute = true }); }
        catch (Exception ex)
        {
            // If no browser opens, the address is shown in the message so the user can still reach
            // it.
            MessageBox.Show(this, "Could not open a browser (" + ex.Message + "). Get Tailscale from " + SetupChecks.TailscaleDownloadUrl,
                "DeskBridge", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>Draws the window with the given rows, without showing it or running the checks.</summary>
    public void RenderSnapshot(List<CheckItem> items, string path)
    {
        // The form is never shown here, so PerformLayout is needed to give the docked children
        // their sizes before painting.
        Fill(items);
        PerformLayout();
        using var bitmap = new Bitmap(ClientSize.Width, ClientSize.Height);
        // Painting starts at the form itself, so the bitmap covers only its client area.
        using (var g = Graphics.FromImage(bitmap)) PaintTree(this, g);
        bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
    }

    /// <summary>Paints a control and then its children, back to front, each in its own
    /// coordinates: Mono's DrawToBitmap leaves the children out.</summary>
    private void PaintTree(Control control, Graphics g)
    {
        // The event args clip to the control's own client rectangle, and drawing coordinates are
        // relative to its top-left corner.
        var args = new PaintEventArgs(g, control.ClientRectangle);
        InvokePaintBackground(control, args);
        InvokePaint(control, args);
        // A higher index is lower in the z-order, so painting from the last index down leaves
        // index 0 on top.
        for (int i = control.Controls.Count - 1; i >= 0; i--)
        {
            var child = control.Controls[i];
            // Saving and restoring the graphics state keeps each child's offset and clip from
            // carrying over to its siblings. The clip stops a child from drawing outside its
            // bounds.
            var state = g.Save();
            g.TranslateTransform(child.Left, child.Top);
            g.IntersectClip(new Rectangle(Point.Empty, child.Size));
            PaintTree(child, g);
            g.Restore(state);
        }
    }
}
