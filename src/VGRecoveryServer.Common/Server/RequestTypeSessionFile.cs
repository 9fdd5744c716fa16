/*
 * One file entry sent in a request: count, size, name, code and item type, under two-letter
 * property names set by the constructor.
 */
using System;

namespace VGRecoveryServer.Common.Server
{
	public class RequestTypeSessionFile
	{
		public long ct { get; set; }
		/// <summary>
		/// An int, so the size is limited to about 2 GB.
		/// </summary>
		public int sz { get; set; }
		public String nm { get; set; }
		public String cd { get; set; }
		public FileItemType tp { get; set; }

		public RequestTypeSessionFile(long count,int size, String name,String code, FileItemType type)
		{
			ct=count;
			sz=size;
			nm=name;
			cd=code;
			tp=type;
		}
	}
}
