using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using VGRecoveryServer.Common.Client;
using VGRecoveryServer.Common.Server;
using VGRecoveryServer.Stub;
using Xunit;

namespace VGRecoveryServer.Common.Tests
{
    /// <summary>
    /// One stand-in for all tests, so that ports 80 and 81 are taken once; Connector talks to it
    /// through ENV = 1.
    /// </summary>
    public class RecoveryServerFixture : IDisposable
    {
        public RecoveryServer Server = new RecoveryServer();
        public ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();

        public RecoveryServerFixture()
        {
            Connector.ENV = 1;
            Server.Log = line => Requests.Enqueue(line);
            Server.Start();
            // The library's texts in the neutral language, English, whatever the machine's culture.
            new Connector(new TestClient(), TaskScheduler.Default).ChangeCulture(CultureInfo.InvariantCulture);
        }

        public string AddClient(ClientType type, int credits, int trialState = 0, string hostID = null)
        {
            string id = Guid.NewGuid().ToString("N").Substring(0, 14).ToUpperInvariant();
            lock (Server)
                Server.Clients[id] = new RecoveryServer.ClientRecord { Type = type, Credits = credits, TrialState = trialState, HostID = hostID };
            return id;
        }

        /// <summary>
        /// A connector for the given client, through its start-up checks and login.
        /// </summary>
        public async Task<Connector> Start(TestClient client)
        {
            Connector connector = new Connector(client, TaskScheduler.Default);
            await connector.StartBackgroundDeamon();
            return connector;
        }

        /// <summary>
        /// A new session of the client's, holding the given files; its guid.
        /// </summary>
        public async Task<string> NewSession(Connector connector, string clientID, IEnumerable<RequestTypeSessionFile> files)
        {
            string guid = (await connector.DoRequest("MOB_NEWSESSION", clientID, null, new JObject { { "source", "WIN32" }, { "ln", "en" } })).Property("guid");
            await connector.DoRequest("MOB_ADDFILES", null, guid, new JObject { { "files", JArray.FromObject(files) } });
            return guid;
        }

        public void Dispose()
        {
            Server.Stop();
        }
    }

    [CollectionDefinition("RecoveryServer")]
    public class RecoveryServerCollection : ICollectionFixture<RecoveryServerFixture>
    {
    }
}
