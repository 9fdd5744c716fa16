/*
 * Manages a client's link to the recovery server. It checks the server state and the app version,
 * then starts background loops that upload data, refresh the session list, report collected errors
 * and re-check the client ID. Every server call goes through the private DoRequest overload, which
 * retries empty replies, keeps the session ID carried in replies, and maintains a shared counter
 * of requests in flight that CloudState turns into OK, LOAD or ERROR. Failures become returned
 * response states or text appended to client.Error, not thrown exceptions. The public DoRequest
 * refuses to reach the server until StartBackgroundDeamon has passed its checks.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using VGRecoveryServer.Common.Server;

namespace VGRecoveryServer.Common.Client
{
    public class Connector : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Both arrays are indexed by ENV, so entry 0 of each belongs together, and likewise entry
        /// 1.
        /// </summary>
        internal static string[] SERVER_URL = new string[] { "https://api-server.example/app/", "http://localhost/VG_Recovery_Server_DEBUG/" };
        internal static string[] WWW_URL = new string[] { "https://www.shop-site.example/", "http://localhost:81/" };

        /// <summary>
        /// Selects the entry in SERVER_URL and WWW_URL; only 0 and 1 are in range.
        /// </summary>
        public static int ENV = 0;


        /// <summary>
        /// Set once the state and version checks in StartBackgroundDeamon succeed; until then the
        /// public DoRequest answers NOK without a network call.
        /// </summary>
        private bool readyToWork = false;
        /// <summary>
        /// Taken from the si property of any reply and embedded in later Api.ashx URLs; reset to
        /// null whenever a request ends in an exception.
        /// </summary>
        private string sessionID = null;

        private IClient client;
        /// <summary>
        /// UpdateUI queues its UI work on this scheduler.
        /// </summary>
        private TaskScheduler scheduler;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// An exception thrown by a handler is recorded through ErrorOccured instead of reaching
        /// the request code that raised the change.
        /// </summary>
        public virtual void OnPropertyChanged(string propertyName)
        {
            try
            {
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
            catch (Exception ex)
            {
                ErrorOccured(ex);
            }
        }

        /// <summary>
        /// A counter below zero means ERROR, zero means OK, and above zero means LOAD, for example
        /// 2 while two requests are running.
        /// </summary>
        public CloudState CloudState
        {
            get
            {
                try
                {
                    lock (cloudUploadCounter)
                        return cloudUploadCounter.Value < 0 ? CloudState.ERROR : cloudUploadCounter.Value == 0 ? CloudState.OK : CloudState.LOAD;
                }
                catch (Exception ex)
                {
                    ErrorOccured(ex);
                    return CloudState.ERROR;
                }
            }
        }

        /// <summary>
        /// The error state lasts until the next request starts, which resets the counter from -1 to
        /// 1.
        /// </summary>
        private void setCloudError()
        {
            cloudUploadCounter.Value = -1;
            OnPropertyChanged("CloudState");
        }

        /// <summary>
        /// Also serves as the lock for its own reads and writes, because requests from several
        /// loops can run at the same time.
        /// </summary>
        IntHolder cloudUploadCounter = new IntHolder();

        /// <summary>
        /// Starts as trial and is overwritten from the type property each time LoadClientID gets a
        /// successful answer.
        /// </summary>
        public ClientType ClientType = ClientType.CUSTOMER_TRIAL;

        public Connector(IClient client, TaskScheduler scheduler)
        {
            this.client = client;
            this.scheduler = scheduler;
        }

        public string WWWURL
        {
            get
            {
                return WWW_URL[ENV];
            }
        }

        /// <summary>
        /// Later lookups of the shared Resources strings, such as messages and headers, use this
        /// culture.
        /// </summary>
        public void ChangeCulture(CultureInfo culture)
        {
            try
            {
                VGRecoveryServer.Common.Properties.Resources.Culture = culture;
            }
            catch (Exception ex)
            {
                ErrorOccured(ex);
            }
        }

        /// <summary>
        /// Order matters. The state check runs against the web site, the version check runs against
        /// the API, and only then is readyToWork set so that the public DoRequest may reach the
        /// server.
        /// </summary>
        public async Task StartBackgroundDeamon()
        {
            try
            {
                // Calls the private overload directly because readyToWork is still false at this
                // point.
                ServerResponse response = await DoRequest(WWW_URL[ENV], "api?cmd=VGRS_GETSTATE", false, "VGRS_GETSTATE", null, null, null, null);

                // server check
                if (response.State == ResponseState.NOK)
                {
                    client.ShowMessage(VGRecoveryServer.Common.Properties.Resources.MAINTENANCE, VGRecoveryServer.Common.Properties.Resources.MSG_INFO, false);
                    setCloudError();
                    return;
                }

                // version check
                response = await DoRequest(SERVER_URL[ENV], "Api.ashx", true, "MOB_CHECK_VERSION", null, null, new JObject { { "version", client.VERSION } }, null);
                // NOK from the version check means an update is needed. Any other non-OK state,
                // such as NETWORK after failed retries, only reports that work cannot start.
                if (response.State == ResponseState.NOK)
                {
                    client.UpdateAvailable();
                    return;
                }
                else if (response.State != ResponseState.OK)
                {
                    client.ShowMessage(VGRecoveryServer.Common.Properties.Resources.NOT_READY_TO_WORK, VGRecoveryServer.Common.Properties.Resources.MSG_INFO, true);
                    return;
                }

                readyToWork = true;
                // The initial login is awaited so the client ID is settled before the loops start.
                await Task.Run(() => InitialLogin());
                // The three loops are not awaited; each runs on its own until an exception ends
                // it.
                StartDeamonLogin();
                StartUploadDeamon();
                StartDeamonSessionList();
            }
            catch (Exception ex)
            {
                ErrorOccured(ex);
            }
        }

        async Task InitialLogin()
        {
            await LoadClientID();
        }

        async Task DeamonSendError()
        {
            await SendError();
        }

        async Task DeamonLoadClientID()
        {
            await LoadClientID();
        }

        /// <summary>
        /// Sends collected errors at once. Then, every five minutes (300000 ms), it re-checks the
        /// client ID and sends errors again.
        /// </summary>
        private async Task StartDeamonLogin()
        {
            try
            {
                while (true)
                {
                    await Task.Run(() => DeamonSendError());
                    await Task.Delay(300000);
                    await Task.Run(() => DeamonLoadClientID());
                }
            }
            catch (Exception ex)
            {
                ErrorOccured(ex);
            }
        }

        /// <summary>
        /// Asks the client to refresh its session list every 15 seconds; an exception stops this
        /// loop for good.
        /// </summary>
        async Task StartDeamonSessionList()
        {
            try
            {
                while (true)
                {
                    await client.UpdateSessionList();
                    await Task.Delay(15000);
                }
            }
            catch (Exception ex)
            {
                ErrorOccured(ex);
            }
        }

        /// <summary>
        /// Triggers the client's upload every 15 seconds; like the other loops, it ends after the
        /// first exception.
        /// </summary>
        async Task StartUploadDeamon()
        {
            try
            {
                while (true)
                {
                    await client.PerformUpload();
                    await Task.Delay(15000);
                }
            }
            catch (Exception ex)
            {
                ErrorOccured(ex);
            }
        }

        public async Task SendError()
        {
            // Nothing is sent when client.Error is null or empty.
            if (!string.IsNullOrEmpty(client.Error))
            {
                string error = client.Error;
                // The message text has the form version.revision - OS version - accumulated error
                // text.
                var response = await DoRequest("MOB_STORE_CLIENT_LOG", client.ClientID, null, new JObject { { "type", "error" }, { "msg", client.VERSION + "." + client.REVISION + " - " + client.OSVERSION + " - " + error } }, null);
                // The sent text is cleared only after a successful upload, so a failed send is
                // retried in the next cycle, and errors added during the send stay for it.
                if (response.Success)
                    client.Error = client.Error.Substring(error.Length);
            }
        }

        /// <summary>
        /// Sends an API command through the private overload with session handling on, but answers
        /// NOK locally while readyToWork is false.
        /// </summary>
        public async Task<ServerResponse> DoRequest(string command, string cid, string guid = null, JObject parameter = null, byte[] body = null)
        {
            if (!readyToWork)
            {
                return new ServerResponse(new JObject { { "st", ((int)ResponseState.NOK).ToString() } });
            }
            else
            {
                return await DoRequest(SERVER_URL[ENV], "Api.ashx", true, command, cid, guid, parameter, body);
            }
        }

        /// <summary>
        /// Each attempt creates a fresh HttpClient. Callers get a response and never an exception:
        /// a parse or network failure becomes NETWORK, and the session ID is dropped.
        /// </summary>
        async Task<ServerResponse> DoRequest(string url, string target, bool includeSession, string command, string cid, string guid, JObject parameter, byte[] body)
        {
            try
            {
                // Starting a request clears an earlier error, so -1 becomes 1, while 1 becomes 2.
                lock (cloudUploadCounter)
                    if (cloudUploadCounter.Value >= 0)
                        cloudUploadCounter.Value++;
                    else
                        cloudUploadCounter.Value = 1;
                OnPropertyChanged("CloudState");

                // As retryCount runs from 0 to 5, there are at most six attempts before giving up.
                int retryCount = 0;
                do
                {
                    using (HttpClient httpClient = new HttpClient())
                    {
                        string result;
                        if (body == null)
                        {
                            // Without a body, command, cid and guid are merged into the parameter
                            // object, which is sent as the JSON request body; the caller's JObject
                            // is changed by this.
                            if (parameter == null)
                            {
                                parameter = new JObject();
                            }

                            parameter["cmd"] = command;

                            if (cid != null)
                            {
                                parameter["cid"] = cid;
                            }

                            if (guid != null)
                            {
                                parameter["guid"] = guid;
                            }

                            // With a session ID, the URL becomes base + (S(id))/ + target.
                            result = await (await httpClient.PostAsync(url + (includeSession && sessionID != null ? "(S(" + sessionID + "))/" : "") + target, new StringContent(parameter.ToString()))).Content.ReadAsStringAsync();
                        }
                        else
                        {
                            // With a body, the command and parameters travel in the query string
                            // and the bytes form the request body.
                            string query = "?cmd=" + command;

                            if (cid != null)
                            {
                                query += "&cid=" + cid;
                            }

                            if (guid != null)
                            {
                                query += "&guid=" + guid;
                            }

                            if (parameter != null)
                                foreach (var param in parameter)
                                {
                                    // Each parameter value is cast to string and appended as
                                    // key=value.
                                    query += "&" + param.Key + "=" + (string)param.Value;
                                }

                            string reqString = url + (includeSession && sessionID != null ? "(S(" + sessionID + "))/" : "") + target + query;
                            result = await (await httpClient.PostAsync(reqString, new ByteArrayContent(body))).Content.ReadAsStringAsync();
                        }

                        JObject jsonResult;

                        // An empty reply is treated as RETRY, so the loop tries again.
                        if (string.IsNullOrWhiteSpace(result))
                            jsonResult = new JObject { { "st", ((int)ResponseState.RETRY).ToString() } };
                        else
                            jsonResult = JObject.Parse(result);
                        ServerResponse response = new ServerResponse(jsonResult);

                        // An ERROR reply is still returned to the caller after the message is
                        // shown, as is every state other than RETRY.
                        if (response.State == ResponseState.ERROR)
                        {
                            setCloudError();
                            client.ShowMessage(VGRecoveryServer.Common.Properties.Resources.MSG_ERROR_OCCURED + (response.PropertyExists("error") ? response.Property("error") : "UNKNOWN"), VGRecoveryServer.Common.Properties.Resources.MSG_INFO, true);
                        }

                        if (response.PropertyExists("si")) // send new sessionid
                        {
                            sessionID = response.Property("si");
                        }

                        if (response.State != ResponseState.RETRY)
                        {
                            return response;
                        }
                    }
                    retryCount++;
                } while (retryCount <= 5);

                // maximum retries hit ... raize central exception

                Exception exn = new Exception("Maximale Anzahl an Retries überschritten: " + retryCount);
                // The exception is recorded in client.Error before it is thrown.
                ErrorOccured(exn);
                // This throw is caught by the catch below. Callers therefore receive a response
                // with state NETWORK rather than an exception.
                throw exn;
            }
            catch (Exception)
            {
                setCloudError();
                sessionID = null;
                return new ServerResponse(new JObject { { "st", ((int)ResponseState.NETWORK).ToString() } });
            }
            finally
            {
                // This only decrements above zero, so an error set during the request (-1)
                // outlives it. For example, two requests in flight give 2 (LOAD) and then 0
                // (OK) once both end.
                lock (cloudUploadCounter)
                    if (cloudUploadCounter.Value > 0)
                        cloudUploadCounter.Value--;
                OnPropertyChanged("CloudState");
            }
        }

        /// <summary>
        /// Runs the action on the scheduler given to the constructor and waits for it to finish.
        /// </summary>
        async Task UpdateUI(Action action)
        {
            await Task.Factory.StartNew(action, CancellationToken.None, TaskCreationOptions.None, scheduler);
        }

        /// <summary>
        /// Resolves the stored client ID and calls itself again after every change to it. For
        /// example, an invalid ID gets a trial ID, which the next call then checks.
        /// </summary>
        public async Task LoadClientID()
        {
            try
            {
                string clientID = client.ClientID;
                if (IsValidID(clientID))
                {
                    ServerResponse response = await DoRequest("MOB_CHECK_CLIENT_ID", clientID, null, null, null);

                    // NOK clears the ID, so the recursive call requests a new trial ID.
                    if (response.State == ResponseState.NOK)
                    {
                        client.ClientID = null;
                        await LoadClientID();
                    }
                    else if (response.Success)
                    {
                        // A valid hostid replaces the client ID and is then checked in turn.
                        if (response.PropertyExists("hostid") && IsValidID(response.Property("hostid")))
                        {
                            client.ClientID = response.Property("hostid");
                            await LoadClientID();
                        }
                        else
                        {
                            // The type decides the header. Non-trial clients see the full ID and
                            // their credits. Trial clients see the first six characters of the ID,
                            // and state 1 adds the expired text and flag.
                            ClientType = (ClientType)response.PropertyInt("type");
                            if (ClientType != ClientType.CUSTOMER_TRIAL)
                            {
                                await UpdateUI(() => client.SetHeader("ID: " + clientID, "[" + response.PropertyInt("credits") + "]", false));
                            }
                            else
                            {
                                await UpdateUI(() => client.SetHeader(VGRecoveryServer.Common.Properties.Resources.FREE_TRIAL + (response.PropertyInt("state") == 1 ? " [" + VGRecoveryServer.Common.Properties.Resources.TRIAL_EXPIRED + "]" : ""), "ID: " + clientID.Substring(0, 6), response.PropertyInt("state") == 1));
                            }
                        }
                    }
                    else
                    {
                        setCloudError();
                    }
                }
                else
                {
                    // With no valid ID yet, this requests a trial ID and sends the platform source
                    // and the language.
                    ServerResponse response = await DoRequest("MOB_GET_FREE_TRIAL", null, null, new JObject { { "source", "WIN32" }, { "ln", client.GetLanguage } }, null);

                    if (response.Success && IsValidID(response.Property("cid")))
                    {
                        client.ClientID = response.Property("cid");
                        await LoadClientID();
                    }
                    else
                    {
                        setCloudError();
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorOccured(ex);
                setCloudError();
            }
        }

        /// <summary>
        /// Valid means not blank and exactly 14 characters after trimming, so surrounding spaces
        /// are allowed.
        /// </summary>
        public bool IsValidID(string id)
        {
            try
            {
                return !string.IsNullOrWhiteSpace(id) && id.Trim().Length == 14;
            }
            catch (Exception ex)
            {
                ErrorOccured(ex);
                return false;
            }
        }


        /// <summary>
        /// Appends a separator and the exception text to client.Error, where SendError later picks
        /// it up; null is ignored.
        /// </summary>
        public void ErrorOccured(Exception ex)
        {
            if (ex == null) return;
            client.Error += " --- " + VGRSCommonUtils.GetExceptionString(ex);
        }

    }
}
