namespace VGRecoveryServer.Common.Client
{
	/// <summary>
	/// A boxed int, so that a value can be shared and locked on.
	/// </summary>
	public class IntHolder
	{
		public int Value { get; set; }
	}
}
