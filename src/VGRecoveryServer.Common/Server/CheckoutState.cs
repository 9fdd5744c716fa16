/*
 * Checkout progress of an item, from NONE through CART to BOUGHT.
 */
namespace VGRecoveryServer.Common.Server
{
    public enum CheckoutState
    {
        NONE,
		CART,
        BOUGHT
    }
}
