/*
 * Declares the callbacks a client UI implements so shared code can show messages, set the header,
 * refresh uploads and sessions as awaitable tasks, and read identity and version strings.
 * CloudState holds three status values.
 */
using System;
using VGRecoveryServer.Common.Server;

namespace VGRecoveryServer.Common.Client
{
	public enum CloudState
	{
		OK,
		ERROR,
		LOAD
	}

	public interface IClient
	{
		void ShowMessage(String message, String title, bool error);
		void UpdateAvailable();
		System.Threading.Tasks.Task UpdateUploadView();
		System.Threading.Tasks.Task UpdateSessionList();
		System.Threading.Tasks.Task PerformUpload();

		String ClientID { get; set; }
		String Error { get; set; }
		String GetLanguage { get; }
		String VERSION { get; }
		String REVISION { get; }
		String GUID { get; }
		String OSVERSION { get; }
		
		void SetHeader(String text, String sub, bool expired);
	}
}
