/*
 * A data record of seven integers and a CheckoutState, all public fields copied from the
 * constructor in the order they are declared.
 */
namespace VGRecoveryServer.Common.Server
{
	public class ResponseTypeImage
	{
		public int id;
		public int wd;
		public int ht;
		public int wth;
		public int hth;
		public int md;
		public int cp;
		public CheckoutState ch;

		public ResponseTypeImage(int id, int wd, int ht, int wth, int hth, int md, int cp, CheckoutState ch)
		{
			this.id = id;
			this.wd = wd;
			this.ht = ht;
			this.wth = wth;
			this.hth = hth;
			this.md = md;
			this.cp = cp;
			this.ch = ch;
		}
	}
}
