/*
 * Result codes for a server reply; ServerResponse falls back to ERROR when none applies.
 */
namespace VGRecoveryServer.Common.Server
{
    public enum ResponseState
    {
        OK,
        NOK,
        ERROR,
        RETRY,
        NETWORK
    }
}
