using VGRecoveryServer.Common.Server;

namespace VGRecoveryServer.Client
{
    /// <summary>
    /// The client's copy of a session record, as the session list holds it.
    /// </summary>
    public class SessionType : ResponseTypeSessions
    {
    }
}
