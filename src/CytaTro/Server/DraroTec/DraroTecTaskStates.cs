/*
 * States a module sets on its builder: none, finished, or finished with errors.
 */
namespace CytaTro.Server.DraroTec
{
    public enum DraroTecTaskStates
    {
        Encoded_MgrNone,
        Encoded_MgrFinished,
        Encoded_MgrFinishedWithErrors
    }
}
