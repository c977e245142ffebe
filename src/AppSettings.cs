using System.Text.Json;

namespace MuseDesktop;

/// <summary>The app's remembered one-time steps, as settings.json in the data folder.</summary>
internal sealed class AppSettings
{
    public bool SetupWizardShown { get; set; }
    public bool CloseToTrayTipShown { get; set; }

    private static string PathIn(string dataDir) => Path.Combine(dataDir, "settings.json");

    /// <summary>A missing or unreadable file gives the defaults.</summary>
    public static AppSettings Load(string dataDir)
    {
        try { return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(PathIn(dataDir))) ?? new AppSettings(); }
        catch { return new AppSettings(); }
    }

    public void Save(string dataDir)
    {
        try
        {
            Directory.CreateDirectory(dataDir);
            File.WriteAllText(PathIn(dataDir), JsonSerializer.Serialize(this));
        }
        catch { /* best effort, like window.json */ }
    }
}
