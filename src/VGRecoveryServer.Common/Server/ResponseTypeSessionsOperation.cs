/*
 * Whether a ResponseTypeSessions entry adds, changes or removes a session.
 */
namespace VGRecoveryServer.Common.Server
{
	public enum ResponseTypeSessionsOperation
	{
		ADD,
		MODIFY,
		REMOVE
	}
}
