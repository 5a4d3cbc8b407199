/*
 * Holds the named-pipe name that the guard server listens on.
 */
namespace Selviza.LearningGuardService;

internal static class GuardProtocol
{
    public const string PipeName = "Selviza.LearningGuard.v1";
}
