/*
 * Outcome flags: none, finished but errored, failed to run, or unknown target ID.
 */
namespace CytaTro.Server.DraroTec
{
    public enum ResponseStates
    {
        ResponseStates_None,
        ResponseStates_HasFinishedButErrored,
        ResponseStates_HasFailedToRun,
        ResponseStates_HasNonExistentTargetModuleId
    }
}
