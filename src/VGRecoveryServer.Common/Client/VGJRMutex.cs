using System;
using System.Threading;

namespace VGRecoveryServer.Common.Client
{
	/// <summary>
	/// A named system mutex that is taken when it is made and released on Dispose. Successfull
	/// tells whether this process got it.
	/// </summary>
	public class VGJRMutex : IDisposable
	{
		private Mutex mutex;

		public bool Successfull { get; private set; }

		public VGJRMutex(object owner, String name)
		{
			bool createdNew;
			mutex = new Mutex(true, name, out createdNew);
			Successfull = createdNew;
		}

		public void Dispose()
		{
			if (Successfull)
				mutex.ReleaseMutex();
			mutex.Dispose();
		}
	}
}
