// Stand-in for the recovery server, which can't be had here. It answers the commands that the client
// and its Connector send, on the two local addresses that Connector.ENV = 1 names, keeps its records in
// memory and computes every answer from what the client sent. It repairs nothing and sells nothing:
// a damaged file comes back as it was uploaded, and no call of the client's gives credits. Only a test's
// own call may change Clients or Maintenance.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VGRecoveryServer.Common.Client;
using VGRecoveryServer.Common.Server;

namespace VGRecoveryServer.Stub
{
    public class RecoveryServer
    {
        public const string API_PREFIX = "http://localhost:80/VG_Recovery_Server_DEBUG/";
        public const string WWW_PREFIX = "http://localhost:81/";
        public const string CURRENT_VERSION = "W3.5";
        public const int TRIAL_FILE_LIMIT = 3;
        private const int MAX_CHUNK_BYTES = 1024 * 1024;

        public class ClientRecord
        {
            public ClientType Type;
            public int Credits;
            public int TrialState;
            public string HostID;
        }

        private class FileRecord
        {
            public string Guid = NewGuid();
            public string Name;
            public string Code;
            public FileItemType Type;
            public long Count;
            public int Size;
            public long Cursor;
            public MemoryStream Received = new MemoryStream();
        }

        private class ImageRecord
        {
            public FileRecord File;
            public CheckoutState Checkout;
        }

        private class SessionRecord
        {
            public string Guid = NewGuid();
            public string Owner;
            public EnumState State = EnumState.INIT;
            public List<FileRecord> Files = new List<FileRecord>();
            public HashSet<string> Tokens = new HashSet<string>();
            public List<ImageRecord> Images = new List<ImageRecord>();
            public int Bought;

            public int Progress
            {
                get
                {
                    long total = Files.Sum(f => f.Count * f.Size);
                    return total == 0 ? 0 : (int)(Files.Sum(f => f.Received.Length) * 100 / total);
                }
            }
        }

        public bool Maintenance;
        public readonly Dictionary<string, ClientRecord> Clients = new Dictionary<string, ClientRecord>();
        public readonly List<string> ClientLog = new List<string>();
        public Action<string> Log = Console.WriteLine;

        private readonly Dictionary<string, SessionRecord> sessions = new Dictionary<string, SessionRecord>();
        private HttpListener listener;

        public void Start()
        {
            listener = new HttpListener();
            listener.Prefixes.Add(API_PREFIX);
            listener.Prefixes.Add(WWW_PREFIX);
            listener.Start();
            Task.Run(Listen);
        }

        public void Stop()
        {
            listener.Close();
        }

        private async Task Listen()
        {
            HttpListener current = listener;
            while (current.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await current.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            byte[] body;
            using (MemoryStream stream = new MemoryStream())
            {
                request.InputStream.CopyTo(stream);
                body = stream.ToArray();
            }
            string path = request.Url.AbsolutePath;
            string result;
            string command = request.QueryString["cmd"];
            string contentType = "application/json";
            byte[] output;
            lock (this)
            {
                if (request.Url.Port != 80)
                {
                    if (path == "/api")
                    {
                        result = Reply(Maintenance ? ResponseState.NOK : ResponseState.OK).ToString(Formatting.None);
                    }
                    else
                    {
                        contentType = "text/html";
                        result = Page(path == "/privacypolicy.html" ? "Privacy policy" : request.QueryString["st"] == "order" ? "Order credits: this stand-in sells nothing." : "Company");
                    }
                    output = Encoding.UTF8.GetBytes(result);
                }
                else if (request.HttpMethod == "GET" && command == "MOB_GETDOWNLOAD")
                {
                    output = Download(request.QueryString["guid"], request.QueryString["i"], out contentType);
                    result = contentType;
                }
                else
                {
                    JObject reply;
                    try
                    {
                        // MOB_LOAD sends its parameters in the query and the chunk as the body.
                        JObject parameter = new JObject();
                        if (command != null)
                            foreach (string key in request.QueryString.AllKeys)
                                parameter[key] = request.QueryString[key];
                        else
                            parameter = JObject.Parse(Encoding.UTF8.GetString(body));
                        command = (string)parameter["cmd"];
                        reply = Command(command, parameter, body);
                    }
                    catch (Exception ex)
                    {
                        reply = Reply(ResponseState.ERROR);
                        reply["error"] = ex.Message;
                    }
                    if (!path.Contains("/(S("))
                        reply["si"] = NewGuid().Substring(0, 24).ToLowerInvariant();
                    result = reply.ToString(Formatting.None);
                    output = Encoding.UTF8.GetBytes(result);
                }
                Log(request.HttpMethod + " " + request.Url.PathAndQuery + " " + command + " -> " + result);
            }
            context.Response.ContentType = contentType;
            context.Response.OutputStream.Write(output, 0, output.Length);
            context.Response.Close();
        }

        private JObject Command(string command, JObject p, byte[] body)
        {
            string cid = (string)p["cid"];
            ClientRecord client;
            Clients.TryGetValue(cid ?? "", out client);
            SessionRecord session = null;
            if (p["guid"] != null && !sessions.TryGetValue((string)p["guid"], out session))
                return Reply(ResponseState.NOK);
            JObject reply = Reply(ResponseState.OK);
            switch (command)
            {
                case "MOB_CHECK_VERSION":
                    return Reply((string)p["version"] == CURRENT_VERSION ? ResponseState.OK : ResponseState.NOK);
                case "MOB_GET_FREE_TRIAL":
                    string id = NewGuid().Substring(0, 14);
                    Clients[id] = new ClientRecord { Type = ClientType.CUSTOMER_TRIAL };
                    reply["cid"] = id;
                    return reply;
                case "MOB_CHECK_CLIENT_ID":
                    if (client == null)
                        return Reply(ResponseState.NOK);
                    reply["type"] = (int)client.Type;
                    reply["credits"] = client.Credits;
                    reply["state"] = client.TrialState;
                    if (client.HostID != null)
                        reply["hostid"] = client.HostID;
                    return reply;
                case "MOB_STORE_CLIENT_LOG":
                    string line = cid + " " + p["type"] + ": " + p["msg"];
                    ClientLog.Add(line);
                    Log(line);
                    return reply;
                case "MOB_NEWSESSION":
                    if (client == null)
                        return Reply(ResponseState.NOK);
                    return NewSession(cid, reply);
                case "MOB_CLONESESSION":
                    SessionRecord clone = sessions[(string)NewSession(session.Owner, reply)["guid"]];
                    clone.Files.AddRange(session.Files.Select(f => new FileRecord { Name = f.Name, Code = f.Code, Type = f.Type, Count = f.Count, Size = f.Size }));
                    return reply;
                case "MOB_DELETESESSION":
                    session.State = EnumState.DELETED;
                    return reply;
                case "MOB_GETSESSIONS":
                    if (client == null)
                        return Reply(ResponseState.NOK);
                    reply["sessions"] = JArray.FromObject(SessionChanges(cid, p["sessions"].ToObject<List<ResponseTypeSessions>>()), new JsonSerializer { NullValueHandling = NullValueHandling.Ignore });
                    return reply;
                case "MOB_GETFILES":
                    reply["files"] = Files(session.Files);
                    return reply;
                case "MOB_ADDFILES":
                    List<FileRecord> added = p["files"].ToObject<List<RequestTypeSessionFile>>().Select(f => new FileRecord { Name = f.nm, Code = f.cd, Type = f.tp, Count = f.ct, Size = f.sz }).ToList();
                    List<string> remove = new List<string>();
                    if (added.Any(f => f.Type == FileItemType.PATTERN))
                    {
                        remove = session.Files.Where(f => f.Type == FileItemType.PATTERN).Select(f => f.Guid).ToList();
                        session.Files.RemoveAll(f => f.Type == FileItemType.PATTERN);
                    }
                    session.Files.AddRange(added);
                    reply["files"] = Files(added);
                    reply["remove"] = JArray.FromObject(remove);
                    return reply;
                case "MOB_REMOVEFILE":
                    session.Files.RemoveAll(f => f.Guid == (string)p["fg"]);
                    return reply;
                case "MOB_GETSESSIONCANSTART":
                    return Reply(CanStart(session) ? ResponseState.OK : ResponseState.NOK);
                case "MOB_STARTUPLOAD":
                    if (!CanStart(session))
                        return Reply(ResponseState.NOK);
                    if (Clients[session.Owner].Type == ClientType.CUSTOMER_TRIAL && session.Files.Count(f => f.Type == FileItemType.FILE) > TRIAL_FILE_LIMIT)
                    {
                        reply = Reply(ResponseState.ERROR);
                        reply["trial"] = TRIAL_FILE_LIMIT;
                        reply["error"] = "The free trial takes at most " + TRIAL_FILE_LIMIT + " damaged files a session.";
                        return reply;
                    }
                    session.State = EnumState.LOAD;
                    return reply;
                case "MOB_GET_UPLOADSESSIONS":
                    reply["sessions"] = JArray.FromObject(sessions.Values.Where(s => s.Owner == cid && s.State == EnumState.LOAD).Select(s => s.Guid));
                    return reply;
                case "MOB_LOAD":
                    return Load(session, p, body, reply);
                case "MOB_LEAVE_UPLOADTOKEN":
                    session.Tokens.Remove((string)p["tk"]);
                    return reply;
                case "MOB_GETGROUPCOUNT":
                    reply["count"] = session.Images.Count - 1;
                    return reply;
                case "MOB_GETGROUPINFO":
                    int group = (int)p["group"];
                    if (group < 0 || group >= session.Images.Count)
                        return Reply(ResponseState.NOK);
                    reply["images"] = JArray.FromObject(new[] { new ResponseTypeImage(group, 0, 0, 0, 0, 0, 0, session.Images[group].Checkout) });
                    return reply;
                case "MOB_TOGGLECHECKOUT":
                    ImageRecord image = session.Images[(int)p["i"]];
                    if (image.Checkout != CheckoutState.BOUGHT)
                        image.Checkout = image.Checkout == CheckoutState.NONE ? CheckoutState.CART : CheckoutState.NONE;
                    reply["checkout"] = (int)image.Checkout;
                    return reply;
                case "MOB_GETCHECKOUT":
                    int cart = session.Images.Count(i => i.Checkout == CheckoutState.CART);
                    reply["images"] = cart;
                    reply["needed"] = cart;
                    reply["available"] = Clients[session.Owner].Credits;
                    return reply;
                case "MOB_DOCHECKOUT":
                    List<ImageRecord> buy = session.Images.Where(i => i.Checkout == CheckoutState.CART).ToList();
                    if (Clients[session.Owner].Credits < buy.Count)
                        return Reply(ResponseState.NOK);
                    Clients[session.Owner].Credits -= buy.Count;
                    buy.ForEach(i => i.Checkout = CheckoutState.BOUGHT);
                    session.Bought += buy.Count;
                    return reply;
                default:
                    throw new InvalidOperationException("Unknown command " + command);
            }
        }

        private JObject NewSession(string owner, JObject reply)
        {
            SessionRecord session = new SessionRecord { Owner = owner };
            sessions[session.Guid] = session;
            reply["guid"] = session.Guid;
            return reply;
        }

        private static bool CanStart(SessionRecord session)
        {
            return session.State == EnumState.INIT && session.Files.Any(f => f.Type != FileItemType.PATTERN);
        }

        /// <summary>
        /// ADD for each live session that the client lacks, REMOVE for each one it holds that is gone,
        /// MODIFY with the changed st, pr and or for the rest.
        /// </summary>
        private List<ResponseTypeSessions> SessionChanges(string cid, List<ResponseTypeSessions> held)
        {
            List<ResponseTypeSessions> changes = new List<ResponseTypeSessions>();
            foreach (SessionRecord session in sessions.Values.Where(s => s.Owner == cid && s.State != EnumState.DELETED && !held.Any(h => h.gd == s.Guid)))
                changes.Add(new ResponseTypeSessions(session.Guid, session.State, null, session.Progress, session.Bought, null, ResponseTypeSessionsOperation.ADD));
            foreach (ResponseTypeSessions copy in held)
            {
                SessionRecord session;
                if (!sessions.TryGetValue(copy.gd, out session) || session.Owner != cid || session.State == EnumState.DELETED)
                {
                    changes.Add(new ResponseTypeSessions { gd = copy.gd, op = ResponseTypeSessionsOperation.REMOVE });
                    continue;
                }
                ResponseTypeSessions change = new ResponseTypeSessions { gd = copy.gd, op = ResponseTypeSessionsOperation.MODIFY };
                if (copy.st != session.State)
                    change.st = session.State;
                if (copy.pr != session.Progress)
                    change.pr = session.Progress;
                if (copy.or != session.Bought)
                    change.or = session.Bought;
                if (change.st != null || change.pr != null || change.or != null)
                    changes.Add(change);
            }
            return changes;
        }

        /// <summary>
        /// Keeps the chunk that came with the request, then names the next chunk to send; when no file
        /// has bytes left the session is FINISHED, with one image group a damaged file, and the answer is NOK.
        /// </summary>
        private JObject Load(SessionRecord session, JObject p, byte[] body, JObject reply)
        {
            if (session.State != EnumState.LOAD)
                return Reply(ResponseState.NOK);
            string token = (string)p["tk"];
            if (string.IsNullOrEmpty(token))
            {
                token = NewGuid();
                session.Tokens.Add(token);
            }
            else
            {
                int uniform = (int)p["md"];
                byte[] chunk = body.Length == 0 && uniform > 0 ? new byte[uniform] : body;
                FileRecord file = session.Files.FirstOrDefault(f => f.Guid == (string)p["fg"]);
                if (file != null && chunk.Length > 0)
                {
                    file.Received.Position = file.Cursor * file.Size;
                    file.Received.Write(chunk, 0, chunk.Length);
                    file.Cursor += chunk.Length / file.Size;
                }
            }
            FileRecord next = session.Files.FirstOrDefault(f => f.Cursor < f.Count);
            if (next == null)
            {
                session.State = EnumState.FINISHED;
                session.Images = session.Files.Where(f => f.Type != FileItemType.PATTERN).Select(f => new ImageRecord { File = f }).ToList();
                return Reply(ResponseState.NOK);
            }
            reply["ft"] = (int)next.Type;
            reply["fc"] = next.Code;
            reply["fg"] = next.Guid;
            reply["tk"] = token;
            reply["cr"] = next.Cursor.ToString();
            reply["ct"] = Math.Min(next.Count - next.Cursor, Math.Max(1, MAX_CHUNK_BYTES / next.Size)).ToString();
            return reply;
        }

        private byte[] Download(string guid, string index, out string contentType)
        {
            SessionRecord session;
            int i;
            if (sessions.TryGetValue(guid ?? "", out session) && int.TryParse(index, out i) && i >= 0 && i < session.Images.Count)
            {
                ImageRecord image = session.Images[i];
                if (image.Checkout == CheckoutState.BOUGHT)
                {
                    contentType = "image/jpeg";
                    return image.File.Received.ToArray();
                }
                contentType = "text/html";
                return Encoding.UTF8.GetBytes(Page("Preview of image " + i + ": " + image.File.Name.FromBase64()));
            }
            contentType = "text/html";
            return Encoding.UTF8.GetBytes(Page("No such image"));
        }

        private static JArray Files(IEnumerable<FileRecord> files)
        {
            return JArray.FromObject(files.Select(f => new ResponseTypeSessionFile(f.Name, f.Guid, f.Type)));
        }

        private static JObject Reply(ResponseState state)
        {
            return new JObject { { "st", ((int)state).ToString() } };
        }

        private static string Page(string text)
        {
            return "<html><body><p>" + WebUtility.HtmlEncode(text) + "</p></body></html>";
        }

        private static string NewGuid()
        {
            return Guid.NewGuid().ToString("N").ToUpperInvariant();
        }
    }
}
