/*
 * Implements IClient for tests by storing each callback's arguments in public fields for tests to
 * read, while the upload and list callbacks finish at once and the identity properties return
 * fixed values.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using VGRecoveryServer.Common.Client;

namespace VGRecoveryServer.Common.Tests
{
    /// <summary>
    /// Stands in for the WPF window: records what the connector calls back.
    /// </summary>
    public class TestClient : IClient
    {
        public List<string> Messages = new List<string>();
        public bool UpdateOffered;
        public string HeaderText, HeaderSub;
        public bool HeaderExpired;
        /// <summary>
        /// VERSION returns this field, so a test can set it before the connector reads it to act as
        /// another client version.
        /// </summary>
        public string Version = "W3.5";

        public void ShowMessage(String message, String title, bool error)
        {
            // Only the text is kept; title and error flag are dropped.
            Messages.Add(message);
        }

        public void UpdateAvailable()
        {
            UpdateOffered = true;
        }

        /// <summary>
        /// Already-completed tasks let awaiting callers continue at once.
        /// </summary>
        public Task UpdateUploadView() { return Task.CompletedTask; }
        public Task UpdateSessionList() { return Task.CompletedTask; }
        public Task PerformUpload() { return Task.CompletedTask; }

        public String ClientID { get; set; }
        public String Error { get; set; } = "";
        public String GetLanguage { get { return "en"; } }
        public String VERSION { get { return Version; } }
        public String REVISION { get { return "0"; } }
        public String GUID { get { return "test"; } }
        public String OSVERSION { get { return "tests"; } }

        public void SetHeader(String text, String sub, bool expired)
        {
            // Each call overwrites the last, so only the latest header remains.
            HeaderText = text;
            HeaderSub = sub;
            HeaderExpired = expired;
        }
    }
}
