namespace MuseDesktop;

/// <summary>What the Windows Forms project template generates for newer .NET; net48 has to
/// spell it out.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
