/*
 * Four client kinds, split into customers (full or trial) and resellers.
 */
namespace VGRecoveryServer.Common.Server
{
	public enum ClientType
	{
		CUSTOMER_FULL,
		CUSTOMER_TRIAL,
		RESELLER_HOST,
		RESELLER_CLIENT
	}
}
