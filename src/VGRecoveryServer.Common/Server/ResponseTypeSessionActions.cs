/*
 * Session actions as bit flags, so EDIT|VIEW is 5.
 */
using System;

namespace VGRecoveryServer.Common.Server
{
	[Flags]
	public enum ResponseTypeSessionActions
	{
		EDIT=1,
		CLONE=2,
		VIEW=4,
		DELETE=8,
		START=16,
		PURCHASE=32
	}
}
