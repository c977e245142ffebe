using Microsoft.Web.WebView2.Core;

namespace MuseDesktop;

/// <summary>Keeps the one-site view to web pages: no dev tools, no host objects, and no
/// navigation to file:, javascript: or any other non-web address.</summary>
internal static class WebGuard
{
    public static bool IsWebUri(string? uri)
        => Uri.TryCreate(uri, UriKind.Absolute, out var parsed)
           && (parsed.Scheme == Uri.UriSchemeHttp || parsed.Scheme == Uri.UriSchemeHttps);

    public static void Harden(CoreWebView2 core)
    {
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.AreHostObjectsAllowed = false;
        core.NavigationStarting += (_, args) => { if (!IsWebUri(args.Uri)) args.Cancel = true; };
    }
}
