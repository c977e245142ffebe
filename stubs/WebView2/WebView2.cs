// A stand-in for the Edge WebView2 Windows Forms control (see CoreWebView2.cs): it draws the
// current address on its surface instead of a page.
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    private CoreWebView2? _core;

    // Null until initialised, as in the real control, whose assembly carries no nullable notes.
    public CoreWebView2 CoreWebView2 => _core!;

    public Uri? Source
    {
        get => _core is null ? null : new Uri(_core.Source);
        // As in the real control, setting Source before initialisation starts it.
        set => Core().Navigate(value!.AbsoluteUri);
    }

    public bool CanGoBack => _core?.CanGoBack ?? false;
    public bool CanGoForward => _core?.CanGoForward ?? false;
    public void GoBack() => _core?.GoBack();
    public void GoForward() => _core?.GoForward();
    public void Reload() => _core?.Reload();

    public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
    {
        if (environment?.UserDataFolder is { } folder) Directory.CreateDirectory(folder);
        Core();
        return Task.CompletedTask;
    }

    private CoreWebView2 Core()
    {
        if (_core is null)
        {
            _core = new CoreWebView2();
            _core.SourceChanged += (_, _) => Invalidate();
        }
        return _core;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.Clear(Color.White);
        TextRenderer.DrawText(e.Graphics, "WebView2 stand-in: " + (_core?.Source ?? "not started"),
            Font, new Point(16, 16), Color.DimGray);
    }
}
