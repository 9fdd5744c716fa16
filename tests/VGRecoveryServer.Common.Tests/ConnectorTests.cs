using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using VGRecoveryServer.Common.Client;
using VGRecoveryServer.Common.Server;
using VGRecoveryServer.Stub;
using Xunit;

namespace VGRecoveryServer.Common.Tests
{
    [Collection("RecoveryServer")]
    public class ConnectorTests
    {
        private readonly RecoveryServerFixture fixture;

        public ConnectorTests(RecoveryServerFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public async Task StartUp_FreshClient_StoresTrialIdAndShowsTrialHeader()
        {
            TestClient client = new TestClient();
            Connector connector = await fixture.Start(client);

            // A fresh client is handed a 14-character trial ID through the ClientID setter.
            Assert.Equal(14, client.ClientID.Length);
            Assert.Equal(ClientType.CUSTOMER_TRIAL, fixture.Server.Clients[client.ClientID].Type);
            Assert.Equal("Free trial", client.HeaderText);
            // The trial header shows only the first 6 characters of the ID.
            Assert.Equal("ID: " + client.ClientID.Substring(0, 6), client.HeaderSub);
            Assert.False(client.HeaderExpired);
            Assert.Equal(CloudState.OK, connector.CloudState);
            Assert.Empty(client.Messages);
        }

        [Fact]
        public async Task StartUp_InMaintenance_ShowsMaintenanceAndCloudError()
        {
            // Maintenance is shared server state, so finally turns it off for the tests that
            // follow.
            fixture.Server.Maintenance = true;
            try
            {
                TestClient client = new TestClient();
                Connector connector = await fixture.Start(client);

                Assert.Equal("The recovery server is being maintained. Please try again later.", Assert.Single(client.Messages));
                Assert.Equal(CloudState.ERROR, connector.CloudState);
                Assert.Null(client.ClientID);
            }
            finally
            {
                fixture.Server.Maintenance = false;
            }
        }

        [Fact]
        public async Task StartUp_OldVersion_OffersUpdateAndDoesNotLogIn()
        {
            // W3.4 is below the default W3.5. The update is offered and no login follows, so no ID
            // is stored and no header is set.
            TestClient client = new TestClient { Version = "W3.4" };
            await fixture.Start(client);

            Assert.True(client.UpdateOffered);
            Assert.Null(client.ClientID);
            Assert.Null(client.HeaderText);
        }

        [Fact]
        public async Task LoadClientID_PayingClient_ShowsIdAndCredits()
        {
            string id = fixture.AddClient(ClientType.CUSTOMER_FULL, 7);
            TestClient client = new TestClient { ClientID = id };
            Connector connector = await fixture.Start(client);

            Assert.Equal(ClientType.CUSTOMER_FULL, connector.ClientType);
            Assert.Equal("ID: " + id, client.HeaderText);
            Assert.Equal("[7]", client.HeaderSub);
            Assert.False(client.HeaderExpired);
        }

        [Fact]
        public async Task LoadClientID_ExpiredTrial_ShowsExpiredInRed()
        {
            // A trial state of 1 marks the trial as expired.
            TestClient client = new TestClient { ClientID = fixture.AddClient(ClientType.CUSTOMER_TRIAL, 0, 1) };
            await fixture.Start(client);

            Assert.Equal("Free trial [expired]", client.HeaderText);
            Assert.True(client.HeaderExpired);
        }

        [Fact]
        public async Task LoadClientID_UnknownId_IsReplacedByNewTrial()
        {
            // This ID has the valid length of 14 characters but is unknown to the server.
            TestClient client = new TestClient { ClientID = "UNKNOWNCLIENT1" };
            await fixture.Start(client);

            Assert.NotEqual("UNKNOWNCLIENT1", client.ClientID);
            Assert.Equal(ClientType.CUSTOMER_TRIAL, fixture.Server.Clients[client.ClientID].Type);
            Assert.Equal("Free trial", client.HeaderText);
        }

        [Fact]
        public async Task LoadClientID_HostId_ReplacesTheId()
        {
            // The reseller client points at a host. After login the stored ID and the credits
            // shown are the host's.
            string host = fixture.AddClient(ClientType.RESELLER_HOST, 3);
            TestClient client = new TestClient { ClientID = fixture.AddClient(ClientType.RESELLER_CLIENT, 0, 0, host) };
            await fixture.Start(client);

            Assert.Equal(host, client.ClientID);
            Assert.Equal("ID: " + host, client.HeaderText);
            Assert.Equal("[3]", client.HeaderSub);
        }

        [Fact]
        public async Task DoRequest_BeforeStartUpChecks_AnswersNokWithoutSending()
        {
            Connector connector = new Connector(new TestClient(), TaskScheduler.Default);
            int sent = fixture.Requests.Count;

            ServerResponse response = await connector.DoRequest("MOB_GET_FREE_TRIAL", null);

            Assert.Equal(ResponseState.NOK, response.State);
            // An unchanged request count shows that nothing was sent.
            Assert.Equal(sent, fixture.Requests.Count);
        }

        [Fact]
        public async Task DoRequest_SessionIdHandedOut_GoesIntoLaterPaths()
        {
            // Clearing the queue lets Single find the version check of this start-up only.
            fixture.Requests.Clear();
            TestClient client = new TestClient();
            Connector connector = await fixture.Start(client);
            await connector.DoRequest("MOB_CHECK_CLIENT_ID", client.ClientID);

            string[] requests = fixture.Requests.ToArray();
            string version = Assert.Single(requests, r => r.Contains(" MOB_CHECK_VERSION "));
            Assert.StartsWith("POST /VG_Recovery_Server_DEBUG/Api.ashx ", version);
            // The si handed out in the version check reply must appear as (S(si)) in the path of
            // later requests.
            string si = Regex.Match(version, "\"si\":\"(\\w+)\"").Groups[1].Value;
            Assert.StartsWith("POST /VG_Recovery_Server_DEBUG/(S(" + si + "))/Api.ashx ", requests.Last(r => r.Contains(" MOB_CHECK_CLIENT_ID ")));
        }

        [Fact]
        public async Task DoRequest_ErrorReply_ShowsItsErrorText()
        {
            TestClient client = new TestClient();
            Connector connector = await fixture.Start(client);
            // TRIAL_FILE_LIMIT + 1 files, one more than a trial may upload, make the upload start
            // fail. The limit is echoed in "trial".
            string guid = await fixture.NewSession(connector, client.ClientID, Enumerable.Range(1, RecoveryServer.TRIAL_FILE_LIMIT + 1).Select(i => new RequestTypeSessionFile(10, 1, (i + ".jpg").ToBase64(), ("C:\\" + i + ".jpg").ToBase64(), FileItemType.FILE)));

            ServerResponse response = await connector.DoRequest("MOB_STARTUPLOAD", null, guid);

            Assert.Equal(ResponseState.ERROR, response.State);
            Assert.Equal(RecoveryServer.TRIAL_FILE_LIMIT.ToString(), response.Property("trial"));
            Assert.Equal("An error occurred: " + response.Property("error"), Assert.Single(client.Messages));
            Assert.Equal(CloudState.ERROR, connector.CloudState);
        }

        [Fact]
        public async Task DoRequest_RefusedConnection_GivesNetworkAndCloudError()
        {
            TestClient client = new TestClient();
            Connector connector = await fixture.Start(client);
            // A stopped server refuses the connection. Finally restarts it for the other tests.
            fixture.Server.Stop();
            try
            {
                ServerResponse response = await connector.DoRequest("MOB_CHECK_CLIENT_ID", client.ClientID);

                Assert.Equal(ResponseState.NETWORK, response.State);
                Assert.Equal(CloudState.ERROR, connector.CloudState);
            }
            finally
            {
                fixture.Server.Start();
            }
        }

        [Fact]
        public async Task DoRequest_WithBody_PutsParametersInQueryAndPostsTheBody()
        {
            TestClient client = new TestClient();
            Connector connector = await fixture.Start(client);
            // Six bytes, so "ct" is expected to report 6.
            byte[] bytes = { 0xFF, 0xD8, 0x01, 0x02, 0xFF, 0xD9 };
            string guid = await fixture.NewSession(connector, client.ClientID, new[] { new RequestTypeSessionFile(bytes.Length, 1, "a.jpg".ToBase64(), "C:\\a.jpg".ToBase64(), FileItemType.FILE) });
            Assert.True((await connector.DoRequest("MOB_STARTUPLOAD", null, guid)).Success);

            // The first load has empty fg and tk and an empty body. It answers "cr" 0, "ct" 6 and
            // a tk for the next load.
            ServerResponse response = await connector.DoRequest("MOB_LOAD", client.ClientID, guid, new JObject { { "fg", "" }, { "tk", "" }, { "md", 0 } }, new byte[0]);

            Assert.True(response.Success);
            Assert.Equal("0", response.Property("cr"));
            Assert.Equal(bytes.Length.ToString(), response.Property("ct"));
            string fg = response.Property("fg"), tk = response.Property("tk");
            Assert.False(string.IsNullOrEmpty(tk));
            // Parameters go into the query in JObject order, with empty values kept, as in
            // "fg=&tk=".
            Assert.Matches("^POST /VG_Recovery_Server_DEBUG/\\(S\\(\\w+\\)\\)/Api\\.ashx\\?cmd=MOB_LOAD&cid=" + client.ClientID + "&guid=" + guid + "&fg=&tk=&md=0 ", fixture.Requests.Last(r => r.Contains("&guid=" + guid + "&")));

            // Posting all six bytes with the returned fg and tk is answered NOK, yet the session
            // then shows as FINISHED at 100.
            response = await connector.DoRequest("MOB_LOAD", client.ClientID, guid, new JObject { { "fg", fg }, { "tk", tk }, { "md", 0 } }, bytes);

            Assert.Equal(ResponseState.NOK, response.State);
            ResponseTypeSessions session = Assert.Single((await connector.DoRequest("MOB_GETSESSIONS", client.ClientID, null, new JObject { { "sessions", new JArray() } })).Response["sessions"].ToObject<ResponseTypeSessions[]>());
            Assert.Equal(guid, session.gd);
            Assert.Equal(EnumState.FINISHED, session.st);
            Assert.Equal(100, session.pr);
        }

        [Fact]
        public async Task DoRequest_WithBody_BlankReplyIsRetriedWithTheSameQuery()
        {
            TestClient client = new TestClient();
            Connector connector = await fixture.Start(client);
            // Stopping frees API_PREFIX for the listener below.
            fixture.Server.Stop();
            // In the stand-in's place: a server that answers the first request blank and the next one OK.
            HttpListener blank = new HttpListener();
            blank.Prefixes.Add(RecoveryServer.API_PREFIX);
            blank.Start();
            try
            {
                // This is not awaited yet, so the loop below can answer it.
                Task<ServerResponse> request = connector.DoRequest("MOB_LOAD", client.ClientID, "G", new JObject { { "fg", "F" }, { "tk", "T" }, { "md", 0 } }, new byte[] { 1 });
                string[] queries = new string[2];
                for (int i = 0; i < 2; i++)
                {
                    HttpListenerContext context = await blank.GetContextAsync();
                    queries[i] = context.Request.Url.Query;
                    // The first answer is an empty body and the second is OK. The request succeeds
                    // only if the connector retries.
                    byte[] answer = Encoding.UTF8.GetBytes(i == 0 ? "" : "{\"st\":\"0\"}");
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                    context.Response.Close();
                }

                Assert.True((await request).Success);
                Assert.Equal("?cmd=MOB_LOAD&cid=" + client.ClientID + "&guid=G&fg=F&tk=T&md=0", queries[0]);
                // The retry carries exactly the same query.
                Assert.Equal(queries[0], queries[1]);
            }
            finally
            {
                blank.Close();
                fixture.Server.Start();
            }
        }

        [Fact]
        public async Task SendError_ReachesServerLogAndIsCleared_StaysWhenSendFails()
        {
            // The error gathered before start-up is sent by the loop that StartBackgroundDeamon starts.
            TestClient client = new TestClient { Error = " --- sent" };
            Connector connector = await fixture.Start(client);

            bool sent = false;
            // The error is sent by a background loop, so this polls for at most 100 × 50 ms = 5 s.
            for (int i = 0; i < 100 && !sent; i++)
            {
                await Task.Delay(50);
                lock (fixture.Server)
                    sent = client.Error == "" && fixture.Server.ClientLog.Any(line => line == client.ClientID + " error: W3.5.0 - tests -  --- sent");
            }
            Assert.True(sent);

            fixture.Server.Stop();
            try
            {
                // With the server stopped, SendError fails and must leave the text for a later
                // try.
                client.Error = " --- kept";
                await connector.SendError();
                Assert.Equal(" --- kept", client.Error);
            }
            finally
            {
                fixture.Server.Start();
            }
        }
    }
}
