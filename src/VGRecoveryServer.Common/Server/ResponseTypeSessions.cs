/*
 * One change to a session, keyed by the guid gd, where op says whether the session is added,
 * modified or removed.
 */
using System;

namespace VGRecoveryServer.Common.Server
{
	public class ResponseTypeSessions
	{
		public string gd { get; set; }
		public ResponseTypeSessionsOperation? op { get; set; }
		/// <summary>
		/// These are nullable and virtual, so an entry may leave them unset and a subclass may
		/// override them.
		/// </summary>
		public virtual EnumState? st { get; set; }
		public virtual string nf { get; set; }
		public virtual int? pr { get; set; }
		public virtual int? or { get; set; }
		public virtual int? ac { get; set; }

		/// <summary>
		/// Leaves every property null, op included.
		/// </summary>
		public ResponseTypeSessions()
		{
		}
		/// <summary>
		/// operation is not nullable here, so this constructor always sets op.
		/// </summary>
		public ResponseTypeSessions(String guid, EnumState? state, String info, int? progress, int? orders, int? action, ResponseTypeSessionsOperation operation)
		{
			gd=guid;
			st=state;
			nf=info;
			pr=progress;
			or=orders;
			ac=action;
			op = operation;
		}
	}
}
