/*
 * Exercises GuardServiceClient over the guard pipe, first with nothing listening and then against
 * GuardPipeServer, which is started in-process once SecurePinStore holds a PIN. The steps run in a
 * fixed order because each verify or resume changes the parent-session state that
 * GuardSecurityState reports to the next assertion. The server is cancelled and awaited in
 * finally, so its loop ends even when an assertion fails.
 */
using Selviza.Desktop.Services;
using Selviza.LearningGuardService;
using Selviza.Tests.Guard;

namespace Selviza.Tests.Desktop;

public class GuardServiceClientTests : GuardStateScope
{
    [Fact]
    public async Task StatusVerifyExitAndResume_AgainstTheGuardPipe()
    {
        // Nothing is serving the pipe yet, so the client reports guard_timeout instead of
        // throwing.
        Assert.Equal("guard_timeout", (await GuardServiceClient.GetStatusAsync()).Code);

        SecurePinStore.Configure("2468", out _);
        using var stop = new CancellationTokenSource();
        var server = GuardPipeServer.RunAsync(stop.Token);
        try
        {
            Assert.True((await GuardServiceClient.GetStatusAsync()).Configured);
            var wrong = await GuardServiceClient.VerifyPinAsync("1111", authorizeParentSession: false);
            Assert.Equal(("invalid_pin", "PIN hatalı."), (wrong.Code, wrong.Message));
            Assert.Equal("verified", (await GuardServiceClient.VerifyPinAsync("2468", false)).Code);
            // Verifying without authorizeParentSession checks the PIN but opens no parent session
            // for this boot.
            Assert.False(GuardSecurityState.IsParentSessionAuthorizedForCurrentBoot());
            Assert.Equal("parent_session_authorized", (await GuardServiceClient.VerifyPinAsync("2468", true)).Code);
            Assert.True(GuardSecurityState.IsParentSessionAuthorizedForCurrentBoot());
            Assert.Equal("resumed", (await GuardServiceClient.ResumeChildModeAsync()).Code);
            Assert.False(GuardSecurityState.IsParentSessionAuthorizedForCurrentBoot());
        }
        finally
        {
            stop.Cancel();
            await server;
        }
    }
}
