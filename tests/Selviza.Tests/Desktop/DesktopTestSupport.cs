using System.Runtime.CompilerServices;

namespace Selviza.Tests.Desktop;

internal static class DesktopTestFolder
{
    public static readonly string DataHome = Directory.CreateTempSubdirectory("selviza-tests-").FullName;

    /// <summary>
    /// The desktop keeps its state under the local application data folder, which follows
    /// XDG_DATA_HOME here; it is pointed at a temporary folder before any desktop class loads.
    /// </summary>
    [ModuleInitializer]
    public static void Initialize() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);

    public static string Desktop => Path.Combine(DataHome, "SelvizaDesktop");
}

/// <summary>Each desktop test starts with no saved state.</summary>
public abstract class DesktopStateTest
{
    protected DesktopStateTest()
    {
        if (Directory.Exists(DesktopTestFolder.Desktop)) Directory.Delete(DesktopTestFolder.Desktop, true);
    }
}
