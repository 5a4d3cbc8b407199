/// <summary>
/// The start-up settings that .NET 6+ generates for Windows Forms, written out for the net48 build.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
