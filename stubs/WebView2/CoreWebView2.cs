// A stand-in for the Edge WebView2 renderer's core types, which can't run off Windows: the real
// Microsoft.Web.WebView2 package takes its place in a Windows build. Only the members DeskBridge
// calls, with the real signatures. It fetches nothing: it keeps a history and raises the real
// control's navigation events in their order, so the host's own code runs as it would.
namespace Microsoft.Web.WebView2.Core;

public sealed class CoreWebView2Environment
{
    private CoreWebView2Environment(string? userDataFolder) => UserDataFolder = userDataFolder;

    public string? UserDataFolder { get; }

    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
        => Task.FromResult(new CoreWebView2Environment(userDataFolder));
}

public sealed class CoreWebView2Settings
{
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool AreHostObjectsAllowed { get; set; } = true;
}

public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
{
    internal CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;

    public string Uri { get; }
    public bool Cancel { get; set; }
}

public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    internal CoreWebView2NavigationCompletedEventArgs() { }
}

public sealed class CoreWebView2SourceChangedEventArgs : EventArgs
{
    internal CoreWebView2SourceChangedEventArgs() { }
}

public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    internal CoreWebView2NewWindowRequestedEventArgs(string uri) => Uri = uri;

    public string Uri { get; }
    public bool Handled { get; set; }
}

public sealed class CoreWebView2
{
    private readonly List<string> _history = new();
    private int _index = -1;

    internal CoreWebView2() { }

    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2SourceChangedEventArgs>? SourceChanged;
    public event EventHandler<object>? HistoryChanged;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
    // Raised by a page's window.open; the stand-in loads no pages, so nothing raises it here.
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;

    public CoreWebView2Settings Settings { get; } = new();
    public string Source => _index < 0 ? "about:blank" : _history[_index];
    public bool CanGoBack => _index > 0;
    public bool CanGoForward => _index < _history.Count - 1;

    public void Navigate(string uri)
    {
        // The real control normalises the address and throws on one that is not absolute.
        var address = new Uri(uri, UriKind.Absolute).AbsoluteUri;
        Go(address, () =>
        {
            _history.RemoveRange(_index + 1, _history.Count - _index - 1);
            _history.Add(address);
            _index++;
        });
    }

    public void GoBack() { if (CanGoBack) Go(_history[_index - 1], () => _index--); }
    public void GoForward() { if (CanGoForward) Go(_history[_index + 1], () => _index++); }
    public void Reload() { if (_index >= 0) Go(Source, () => { }); }

    private void Go(string uri, Action commit)
    {
        var starting = new CoreWebView2NavigationStartingEventArgs(uri);
        NavigationStarting?.Invoke(this, starting);
        if (starting.Cancel) return;
        commit();
        SourceChanged?.Invoke(this, new CoreWebView2SourceChangedEventArgs());
        HistoryChanged?.Invoke(this, EventArgs.Empty);
        NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs());
    }
}
