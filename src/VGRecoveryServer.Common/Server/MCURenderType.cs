/*
 * Rendering mode passed to MCUFileFacade.GetImage.
 */
namespace VGRecoveryServer.Common.Server
{
	public enum MCURenderType
	{
		NATIVE,
		ACONLY
	}
}
