/*
 * net48 does not generate ApplicationConfiguration, so this does its work: visual styles on and
 * GDI+ text rendering off.
 */
namespace LansaVex.Updater;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
