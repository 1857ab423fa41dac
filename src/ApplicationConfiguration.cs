namespace Callevia.Desktop;

/// <summary>
/// The class the Windows Forms generator writes on .NET 6+; on net48 it is written by hand.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
