/*
 * Runs a headless AutoStart or SetupChecks command and returns its exit code when one matches;
 * otherwise it opens the main window, hidden if --minimized is passed.
 */
namespace MuseDesktop;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // Diagnostic / repair commands run headless and exit before any GUI starts.
        if (AutoStart.TryRunCommand(args, out var exitCode))
        {
            return exitCode;
        }

        if (SetupChecks.TryRunCommand(args, out exitCode))
        {
            return exitCode;
        }

        ApplicationConfiguration.Initialize();
        // The flag matches in any letter case, so --MINIMIZED also starts hidden.
        Application.Run(new MainForm(startHidden: args.Any(a => a.Equals("--minimized", StringComparison.OrdinalIgnoreCase))));
        return 0;
    }
}
