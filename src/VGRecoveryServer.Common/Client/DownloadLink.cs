/*
 * Builds a download URL and a button label for one file, from a guid and an index fixed at
 * construction.
 */
using VGRecoveryServer.Common.Properties;

namespace VGRecoveryServer.Common.Client
{
	public class DownloadLink
	{
		private string guid;
		private int index;

		public DownloadLink(string guid, int index)
		{
			this.guid = guid;
			this.index = index;
		}

		public string Link
		{
			// The base URL comes from Connector.SERVER_URL, picked by Connector.ENV; index 2 makes
			// the URL end in "&i=2".
			get { return Connector.SERVER_URL[Connector.ENV] + "Api.ashx?cmd=MOB_GETDOWNLOAD&guid=" + guid + "&i=" + index; }
		}

		public string Label
		{
			get { return Resources.DOWNLOAD + " " + index; }
		}
	}
}
