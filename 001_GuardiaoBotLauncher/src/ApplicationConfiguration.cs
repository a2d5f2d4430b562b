/*
 * Applies process-wide Windows Forms defaults and must run before the first window is created.
 */
global using System.Windows.Forms;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
