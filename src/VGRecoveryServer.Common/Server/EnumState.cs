/*
 * Twelve status values, used for example by ResponseTypeSessions.st.
 */
namespace VGRecoveryServer.Common.Server
{
	public enum EnumState
	{
		INIT,
		LOAD,
		STARTED,
		FINISHED,
		EMPTY,
		DELETED,
		PREPARED,
		ERROR,
		PACKING,
		LOADPATTERN,
        INVALIDPATTERN,
		WAIT
	}
}
