/*
 * One file in a session: its name, its guid and its item type, all set by the constructor.
 */
using System;

namespace VGRecoveryServer.Common.Server
{
	public class ResponseTypeSessionFile
	{
		public string nm { get; set; }
		public string gd { get; set; }
		public FileItemType tp { get; set; }

		public ResponseTypeSessionFile(String name,String fileguid, FileItemType type)
		{
			nm=name;
			gd=fileguid;
			tp=type;
		}
	}
}
