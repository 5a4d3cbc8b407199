/*
 * Pairs ApiClient with the panel served by Stub and checks the reply, the saved AppConfig and the
 * child list. A device whose setup is still pending can pair again with an empty code by using the
 * token saved in its config. Other devices cannot.
 */
using Selviza.Desktop.Models;
using Selviza.Desktop.Services;

namespace Selviza.Tests.Desktop;

public class PairingTests : PanelStubTest
{
    [Fact]
    public async Task RightCode_RegistersSavesSetupPendingAndLoadsChildren_LicenceInactive()
    {
        var result = await PairAsync();

        Assert.True(result.Success, result.ErrorMessage);
        // The pairing result carries the parent id, name, children 11-13 and install token, while
        // the licence is reported inactive.
        Assert.Equal((7, "Deniz Yılmaz"), (result.UserId, result.FullName));
        Assert.False(result.SubscriptionActive);
        Assert.False(string.IsNullOrWhiteSpace(result.LicenseMessage));
        Assert.Equal([11, 12, 13], result.Children.Select(c => c.Id));
        Assert.Equal(Config.InstallToken, result.InstallToken);

        // Reloading the config shows the pairing was saved with setup still pending and a tok-
        // token.
        var saved = ConfigService.Load();
        Assert.Equal(7, saved.ParentUserId);
        Assert.True(saved.PairingSetupPending);
        Assert.StartsWith("tok-", saved.AuthToken);
    }

    [Fact]
    public async Task WrongCode_FailsAndSavesNothing()
    {
        // A wrong code is refused before device_register.php is called, and the config keeps
        // parent id 0.
        var result = await Api.RegisterOrPairDeviceAsync(Config, "111111");

        Assert.False(result.Success);
        Assert.Contains("geçersiz", result.ErrorMessage);
        Assert.Equal(0, ConfigService.Load().ParentUserId);
        Assert.Equal(0, Sent("device_register.php"));
    }

    [Fact]
    public async Task PendingSetup_RepairsWithoutCodeByTheSavedToken_OnlyOnThatDevice()
    {
        await PairAsync();
        // The program starts again from the saved config and finishes setup with no code.
        var restarted = ConfigService.Load();
        var again = await new ApiClient(restarted).RegisterOrPairDeviceAsync(restarted, "");
        Assert.True(again.Success, again.ErrorMessage);
        Assert.Equal(3, again.Children.Count);

        var stranger = new AppConfig { BaseApiUrl = Stub.BaseApiUrl, DeviceId = "WIN-OTHER" };
        // A config with another device id and no token is refused.
        Assert.False((await new ApiClient(stranger).RegisterOrPairDeviceAsync(stranger, "")).Success);
    }

    [Fact]
    public async Task Consent_IsAcceptedForThePairedDevice_AndAnActiveLicenceIsReported()
    {
        Stub.SubscriptionActive = true;
        Assert.True((await PairAsync()).SubscriptionActive);

        var accepted = await Api.AcceptDesktopConsentAsync(Config);

        Assert.True(accepted.Success, accepted.ErrorMessage);
        var request = Stub.Requests.Single(r => r.Endpoint == "desktop_consent_accept.php").Args;
        // The consent request carries the config's consent version and device id.
        Assert.Equal((Config.ConsentVersion, Config.DeviceId), (request["consent_version"]!.ToString(), request["device_id"]!.ToString()));
    }

    [Fact]
    public async Task Children_CarryTheirSleepWindow_AndNeedThePairing()
    {
        // No children are listed before pairing or for parent id 8. Child 13 is listed even though
        // it is inactive.
        Assert.Empty(await Api.GetChildrenAsync(7));
        await PairAsync();

        var children = await Api.GetChildrenAsync(7);

        var can = children.Single(c => c.Id == 12);
        Assert.Equal(("Can Yılmaz", "5. sınıf", "21:30", "07:30", false), (can.Name, can.GradeLabel, can.SleepModeStart, can.SleepModeEnd, can.IsSleepModeActive));
        Assert.False(children.Single(c => c.Id == 13).IsActive);
        Assert.Empty(await Api.GetChildrenAsync(8));
    }
}
