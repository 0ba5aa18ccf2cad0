/*
 * net48 does not generate ApplicationConfiguration, so this does its work for the launcher and the
 * updater: visual styles on and GDI+ text rendering off.
 */
namespace LansaVex.Launcher;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
