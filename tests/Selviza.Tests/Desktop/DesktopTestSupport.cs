using System.Runtime.CompilerServices;
using Selviza.Desktop.Models;
using Selviza.Desktop.Services;
using Selviza.Stubs;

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

/// <summary>
/// Runs the desktop's ApiClient, as the program builds it from the session's config, against a
/// fresh in-process PanelStub. The seeded children have their sleep window switched off, so no
/// test depends on the time of day.
/// </summary>
public abstract class PanelStubTest : DesktopStateTest, IDisposable
{
    protected const int Ada = 11;
    protected const string PairingCode = "482913";
    protected readonly PanelStub Stub = new();
    protected readonly AppConfig Config;
    protected readonly ApiClient Api;

    protected PanelStubTest()
    {
        Config = SessionState.Instance.Config = new AppConfig { BaseApiUrl = Stub.BaseApiUrl };
        SessionState.Instance.CurrentChild = null;
        SessionState.Instance.LoadedChildren = new();
        SessionState.Instance.CurrentQuestions = new();
        Api = new ApiClient(Config);
    }

    /// <summary>Pairs with the seeded code and keeps the active children, as the login window does.</summary>
    protected async Task<ParentLoginResult> PairAsync()
    {
        var result = await Api.RegisterOrPairDeviceAsync(Config, PairingCode);
        SessionState.Instance.LoadedChildren = result.Children.Where(c => c.IsActive).ToList();
        return result;
    }

    protected int Sent(string endpoint) => Stub.Requests.Count(r => r.Endpoint == endpoint);

    public void Dispose() => Stub.Dispose();
}
