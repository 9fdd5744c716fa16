/*
 * Runs the main window of a client for server-side sessions. Through `Connector` it logs in with a
 * client ID, lists and edits sessions, and adds files or whole drives to the session being edited.
 * It uploads their bytes when the server asks, then shows the image groups the server returns and
 * runs checkout for them. `UploadGUID` is the shared state that picks the editable session; the
 * upload panel, the start button and the file lists follow it. Collections bound in the
 * constructor keep the UI in step with every server reply. `PerformUpload` is the path by which
 * local bytes reach the server, chunk by chunk, in the sequence the server dictates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using VGRecoveryServer.Common.Client;
using VGRecoveryServer.Common.Server;

using Microsoft.Win32;
using Newtonsoft.Json;
using RawAccess;
using Newtonsoft.Json.Linq;
using VGRecoveryServer.Client.Properties;

namespace VGRecoveryServer.Client
{
    public partial class MainWindow : Window, IClient
    {
        /// <summary>
        /// Upper limit, in bytes, for a drive added through the drive popup, checked against `ct *
        /// sz`. For example, 500,000,000 sectors of 512 bytes is 256,000,000,000 bytes, which
        /// exceeds it and is rejected.
        /// </summary>
        private const long MAX_DATA_CARRIER_SIZE = 137438953472;
        /// <summary>
        /// Set by the "nomaxsize" command-line switch in the constructor; when true,
        /// `ButtonAddDrivesOk_Click` skips the size check.
        /// </summary>
        private bool MAX_DATA_CARRIER_SIZE_NOLIMIT = false;

        /// <summary>
        /// Number of times `uploadDrive` reads the same sectors. The bytes that most reads agree on
        /// are then chosen, position by position. This also sets the first dimension of the read
        /// buffer, so memory use is this count times the chunk size in bytes.
        /// </summary>
        private const int BUFFER_READ_ATTEMPTS = 4;


        public string VERSION { get { return "W3.5"; } }
        public string REVISION { get { return "0"; } }
        public String GUID { get { return guid; } }

        /// <summary>
        /// Builds one diagnostic string from the OS version, the .NET registry entries and the
        /// process/OS bitness. Each part has its own try block, so a failure in one part puts an
        /// "Ex:" text with the exception message into that part and leaves the others intact.
        /// </summary>
        public string OSVERSION
        {
            get
            {
                string dotnetVersion = null;
                string dotnet45Version = null;
                string OSVersion = null;
                string Is64Proc = null;
                try
                {
                    // A missing key makes `subkey` null, and the next line then throws; that
                    // exception lands in the catch below as " .net<=4:Ex:...".
                    var subkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP");
                    string[] subkeyNames = subkey.GetSubKeyNames();
                    // Takes the last subkey name returned, drops its first character and parses
                    // the rest with invariant culture. For example, "v4" gives 4; a name that is
                    // not a number after its first character throws and is reported through the
                    // catch.
                    double max = Convert.ToDouble(subkeyNames[subkeyNames.Length - 1].Remove(0, 1), System.Globalization.CultureInfo.InvariantCulture);
                    // Reads the "SP" value of that same last subkey and uses 0 when the value is
                    // absent.
                    int sp = Convert.ToInt32(subkey.OpenSubKey(subkeyNames[subkeyNames.Length - 1]).GetValue("SP", 0));
                    dotnetVersion = " .net<=4:" + max.ToString() + ";SP:" + sp.ToString();
                }
                catch (Exception ex)
                {
                    dotnetVersion = " .net<=4:Ex:" + ex.Message;
                }
                try
                {
                    // Any exception from the registry lookup, for example a missing v4\Full key,
                    // is turned into an "Ex:" text here rather than escaping the property.
                    dotnet45Version = " .net>4:" + Get45or451FromRegistry();
                }
                catch (Exception ex)
                {
                    dotnet45Version = " .net>4:Ex:" + ex.Message;
                }
                try
                {
                    OSVersion = " OS:" + System.Environment.OSVersion.VersionString;
                }
                catch (Exception ex)
                {
                    OSVersion = " OS:Ex:" + ex.Message;
                }
                try
                {
                    Is64Proc = " is64Pr:" + (System.Environment.Is64BitProcess ? "Yes" : "No");
                    Is64Proc += " is64OS:" + (System.Environment.Is64BitOperatingSystem ? "Yes" : "No");
                }
                catch (Exception ex)
                {
                    Is64Proc = " is64:Ex:" + ex.Message;
                }

                // Every part begins with a space, so the result reads like " OS:... .net<=4:4;SP:0
                // .net>4:4.7.2 is64Pr:Yes is64OS:Yes".
                return OSVersion + dotnetVersion + dotnet45Version + Is64Proc;
            }
        }
        /// <summary>
        /// Opens the v4\Full key in the 32-bit registry view and maps its "Release" value to a
        /// version label. A missing key or value throws, and `OSVERSION` catches it.
        /// </summary>
        String Get45or451FromRegistry()
        {
            // `OpenSubKey` returns null when the key is absent, so `key.GetValue` below throws
            // instead of returning a label.
            using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full\\"))
            {
                int releaseKey = Convert.ToInt32(key.GetValue("Release"));
                return CheckFor45DotVersion(releaseKey);
            }
        }
        /// <summary>
        /// Maps a Release number to the highest threshold it reaches. The tests run from the
        /// largest threshold down and the first match returns. For example, 394802 gives "4.6.2",
        /// and 394300 falls past that test and gives "4.6.1".
        /// </summary>
        String CheckFor45DotVersion(int releaseKey)
        {
            // The order matters: a smaller threshold checked first would also match larger numbers
            // and report too old a version.
            if (releaseKey >= 461808)
            {
                return "4.7.2";
            }
            if (releaseKey >= 461308)
            {
                return "4.7.1";
            }
            if (releaseKey >= 460798)
            {
                return "4.7";
            }
            if (releaseKey >= 394802)
            {
                return "4.6.2";
            }
            if (releaseKey >= 394254)
            {
                return "4.6.1";
            }
            if (releaseKey >= 393295)
            {
                return "4.6";
            }
            if ((releaseKey >= 393273))
            {
                return "4.6 RC";
            }
            if ((releaseKey >= 379893))
            {
                return "4.5.2";
            }
            if ((releaseKey >= 378675))
            {
                return "4.5.1";
            }
            if ((releaseKey >= 378389))
            {
                return "4.5";
            }
            // This Code is called when no version of the .NET Framework 4.5 or later is detected
            return "No4.5";
        }
        /// <summary>
        /// Shows the two header texts and colours both red when `expired` is true, otherwise dark
        /// green. Errors are passed to `Connector.ErrorOccured` rather than thrown to the caller.
        /// </summary>
        public void SetHeader(string text, string sub, bool expired)
        {
            try
            {
                HeaderID.Content = text;
                HeaderSub.Content = sub;
                if (expired)
                {
                    HeaderID.Foreground = Brushes.Red;
                    HeaderSub.Foreground = Brushes.Red;
                }
                else
                {
                    HeaderID.Foreground = Brushes.DarkGreen;
                    HeaderSub.Foreground = Brushes.DarkGreen;
                }
            }
            catch (Exception e)
            {
                Connector.ErrorOccured(e);
            }
        }

        /// <summary>
        /// A fresh random identifier per window instance, exposed through `GUID`; it is not
        /// persisted, so it changes on every start.
        /// </summary>
        private String guid = Guid.NewGuid().ToString();

        /// <summary>
        /// Paths already reported as missing by `uploadFile`. This ensures each missing path raises
        /// its warning dialog only once per run, even though the upload loop may ask for it
        /// repeatedly.
        /// </summary>
        private List<String> notFoundMessages = new List<String>();

        /// <summary>
        /// Shared serializer that omits null properties; used when the session list and new files
        /// are turned into JSON for requests.
        /// </summary>
        public JsonSerializer JsonSerializerCache;
        private Connector connector;

        /// <summary>
        /// Server-side files of the edited session, split by type: pattern files go to
        /// `patternFiles` and all others to `damagedFiles`. Both are bound as ItemsSource in the
        /// constructor, so changes show immediately.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<ResponseTypeSessionFile> damagedFiles = new System.Collections.ObjectModel.ObservableCollection<ResponseTypeSessionFile>();
        private System.Collections.ObjectModel.ObservableCollection<ResponseTypeSessionFile> patternFiles = new System.Collections.ObjectModel.ObservableCollection<ResponseTypeSessionFile>();

        /// <summary>
        /// Candidate drives filled by `MenueDrive_Click`. Also the client's copy of the session
        /// list, diffed against the server in `UpdateSessionList`, and the image groups shown by
        /// `ShowSessionImages`.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<RequestTypeSessionFile> driveList = new System.Collections.ObjectModel.ObservableCollection<RequestTypeSessionFile>();
        private System.Collections.ObjectModel.ObservableCollection<SessionType> sessions = new System.Collections.ObjectModel.ObservableCollection<SessionType>();
        private System.Collections.ObjectModel.ObservableCollection<ImageGroupType> imageGroups = new System.Collections.ObjectModel.ObservableCollection<ImageGroupType>();

        /// <summary>
        /// Server GUID of the session currently open for editing, or null when none is.
        /// `UpdateUploadView` and `UpdateUploadButton` derive the whole upload panel from it.
        /// </summary>
        private String UploadGUID;
        /// <summary>
        /// Caches only a positive result of `checkAdminRights`; a negative result is re-checked on
        /// every call.
        /// </summary>
        private bool hasAdminRights = false;

        public Connector Connector { get => connector; set => connector = value; }

        /// <summary>
        /// Creates the `Connector` with a scheduler taken from the UI thread's synchronization
        /// context, because the constructor runs on that thread. It then applies command-line
        /// switches, binds the collections to their lists and sets the title. The background daemon
        /// starts only after all of that.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            try
            {
                // This must happen before anything that may fail, because the catch block reports
                // errors through `Connector`.
                this.Connector = new Connector(this, TaskScheduler.FromCurrentSynchronizationContext());
              
                // The first element is the executable path; it matches no case below, so only
                // exact "nomaxsize" and "local" arguments have an effect.
                String[] args = Environment.GetCommandLineArgs();
                foreach (string s in args)
                {
                    switch (s)
                    {
                        // Disables the size limit for drives for this run and warns the user once
                        // at start-up.
                        case "nomaxsize":
                            MessageBox.Show("Size checking inactive.", "Info", MessageBoxButton.OK, MessageBoxImage.Warning);
                            MAX_DATA_CARRIER_SIZE_NOLIMIT = true;
                            break;
                        // Sets `Connector.ENV` to 1; without this switch the value is whatever
                        // `Connector` holds by default.
                        case "local":
                            Connector.ENV = 1;
                            break;

                    }
                }

                JsonSerializerCache = new JsonSerializer();
                JsonSerializerCache.NullValueHandling = NullValueHandling.Ignore;

                FilesDamaged.ItemsSource = damagedFiles;
                FilesPattern.ItemsSource = patternFiles;

                DrivesList.ItemsSource = driveList;
                SessionList.ItemsSource = sessions;

                ListGroups.ItemsSource = imageGroups;

                // Drops the first character of `VERSION`, so "W3.5" and revision "0" give "3.5.0"
                // in the title.
                Title = "VELVADOR JPEG Image Repair " + VERSION.Substring(1) + "." + REVISION;
                // Started last so that the collections are already bound when the daemon begins to
                // call back into the window.
                Connector.StartBackgroundDeamon();
            }
            catch (Exception e)
            {
                Connector.ErrorOccured(e);
            }
            
        }
        public void ShowMessage(String message, String title, bool error)
        {
            try
            {
                if (!error)
                {
                    MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception e)
            {
                Connector.ErrorOccured(e);
            }
        }

        /// <summary>
        /// Asks the user on a Yes/No dialog and opens the download link in the browser only on Yes.
        /// </summary>
        public void UpdateAvailable()
        {
            try
            {
                if (MessageBox.Show(Properties.Resources.MSG_VERSIONOUTOFDATE, Properties.Resources.MSG_INFO, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    openBrowser(DOWNLOAD_LINK);
                }
            }
            catch (Exception e)
            {
                Connector.ErrorOccured(e);
            }
        }
        /// <summary>
        /// Persisted in application settings: the setter saves at once, so a new ID survives a
        /// restart. A null value means no client is logged in, and the upload and session methods
        /// check for that.
        /// </summary>
        public string ClientID
        {
            get
            {
                return Properties.Settings.Default.id;
            }
            set
            {
                Properties.Settings.Default.id = value;
                Properties.Settings.Default.Save();
            }
        }
        /// <summary>
        /// Like `ClientID`, this is stored in user settings and saved on every set.
        /// </summary>
        public string Error
        {
            get
            {
                return Properties.Settings.Default.error;
            }
            set
            {
                Properties.Settings.Default.error = value;
                Properties.Settings.Default.Save();
            }
        }
        /// <summary>
        /// Answers upload requests from the server. For each session the server lists, it repeats
        /// MOB_LOAD. Each call sends the previous token, fragment id ("fg"), mode and chunk; the
        /// reply names the next file, offset ("cr") and length ("ct") to read. The loop ends when a
        /// chunk comes back null (read error, end of file, missing file) or the server reports
        /// failure. It also ends when a drive is requested without admin rights. A token still held
        /// is then returned with MOB_LEAVE_UPLOADTOKEN.
        /// </summary>
        public async Task PerformUpload()
        {
            // Without a client ID there is nothing to ask the server for, so the method returns
            // silently.
            if (ClientID == null)
            {
                return;
            }
            try
            {
                var response = await Connector.DoRequest("MOB_GET_UPLOADSESSIONS", ClientID);

                if (response.Success)
                {
                    List<String> uploadSessions = response.Response["sessions"].ToObject<List<String>>();
                    foreach (string session in uploadSessions)
                    {
                        // Each session starts a fresh exchange: empty fragment id and token, mode
                        // 0 and an empty chunk. The first MOB_LOAD therefore carries no data and
                        // only asks what to read.
                        String lastID = "";
                        String token = "";

                        int chunksMode = 0;
                        byte[] chunk = new byte[0];

                        // `chunk` becomes null only on the stop conditions of `uploadFile` and
                        // `uploadDrive`; an empty array means "no data bytes" and keeps the loop
                        // going.
                        while (chunk != null)
                        {
                            // Sends the chunk read in the previous pass together with its mode.
                            // The reply's fields describe the next read, so every chunk travels
                            // one request later than the read that produced it.
                            response = await Connector.DoRequest("MOB_LOAD", ClientID, session, new JObject(new JProperty("fg", lastID), new JProperty("tk", token), new JProperty("md", chunksMode)), chunk);
                            if (!response.Success)
                            {
                                break;
                            }

                            // "fc" is Base64 and decodes to a file path for files or a drive root
                            // for drives. The cursor and count are in bytes for files but in
                            // sectors for drives, because `uploadDrive` multiplies by the sector
                            // size.
                            var fileType = (FileItemType)response.PropertyInt("ft");
                            String fileCode = response.Property("fc").FromBase64();
                            token = response.Property("tk");
                            lastID = response.Property("fg");
                            long cursor = Int64.Parse(response.Property("cr"));
                            int chunkSize = Int32.Parse(response.Property("ct"));

                            // Drive reads need administrator rights. `checkAdminRights` may ask
                            // the user and restart the process, and either way this session's
                            // upload stops here.
                            if (fileType == FileItemType.DRIVE && !checkAdminRights())
                            {
                                break;
                            }
                            if (fileType == FileItemType.DRIVE)
                            {
                                chunk = uploadDrive(fileCode, cursor, chunkSize, out chunksMode);
                            }
                            else
                            {
                                chunk = uploadFile(fileCode, cursor, chunkSize, out chunksMode);
                            }
                        }

                        // A token is returned only if the server issued one; the request carries
                        // no client ID.
                        if (!String.IsNullOrEmpty(token))
                        {
                            await Connector.DoRequest("MOB_LEAVE_UPLOADTOKEN", null, session, new JObject(new JProperty("tk", token)), null);
                        }
                    }
                }

            }
            catch (Exception e)
            {
                Connector.ErrorOccured(e);
            }
        }

        /// <summary>
        /// Reads up to `chunkSize` bytes of a local file starting at byte `cursor`. It returns null
        /// with mode 0 when the file is missing, nothing was read or an error occurred, and each of
        /// these ends the upload loop. If every byte read equals the first byte, it returns an
        /// empty array with mode set to the byte count; otherwise it returns the bytes with mode 0.
        /// </summary>
        private byte[] uploadFile(String fileCode, long cursor, int chunkSize, out int mode)
        {
            try
            {
                // A negative `chunkSize` from the server becomes a huge unsigned value here, and
                // the array allocation then throws into the catch, which returns null.
                uint chunkBytes = (uint)chunkSize;
                byte[] result = new byte[chunkBytes];
                bool blockHasDifference = false;
                if (!File.Exists(fileCode))
                {
                    if (!notFoundMessages.Contains(fileCode))
                    {
                        notFoundMessages.Add(fileCode);
                        MessageBox.Show(Properties.Resources.FILE_NOT_FOUND + " " + fileCode, Properties.Resources.MSG_INFO, MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    mode = 0;
                    return null;
                }
                // The stream is opened per chunk and closed below, so a file is never held open
                // between server requests.
                FileStream fs = File.OpenRead(fileCode);
                fs.Seek(cursor, SeekOrigin.Begin);
                int read = fs.Read(result, 0, (int)chunkBytes);
                // The array is trimmed to what the single `Read` returned. For example, a
                // 10,000-byte file read at cursor 8,192 with chunk size 4,096 yields 1,808 bytes
                // and a 1,808-byte array.
                if (read != chunkBytes)
                {
                    byte[] chunk_new = new byte[read];
                    Array.Copy(result, chunk_new, read);
                    result = chunk_new;
                    chunkBytes = (uint)read;
                }
                fs.Close();
                // Zero bytes means the cursor is at or past the end; returning null ends the loop
                // for this session.
                if (read == 0)
                {
                    mode = 0;
                    return null;
                }

                // Compares every byte with the first one. A single differing byte means the data
                // must be sent as is; if none differs, the chunk is a uniform block.
                for(int i = 1; i < read; i++)
                {
                    if(result[i] != result[0])
                    {
                        blockHasDifference = true;
                        break;
                    }
                }


                GC.Collect();
                // A uniform block is sent as an empty array with its length in `mode`. For
                // example, 4,096 identical bytes give `new byte[0]` and mode 4096, while a mixed
                // block gives the bytes and mode 0.
                mode = blockHasDifference?0:(int)chunkBytes;
                return blockHasDifference ? result : new byte[0];
            }
            catch (Exception e)
            {
                Connector.ErrorOccured(e);
                mode = 0;
                return null;
            }
        }

        /// <summary>
        /// Reads raw sectors of a drive through `Class1`, identified by the first character of
        /// `fileCode`. `cursor` and `chunkSize` count sectors. It reads the same range several
        /// times and builds the result byte by byte from the value most reads agree on. Return
        /// values follow `uploadFile`: null stops the upload, an empty array with a nonzero mode
        /// marks a uniform block, and real bytes come with mode 0.
        /// </summary>
        private byte[] uploadDrive(String fileCode, long cursor, int chunkSize, out int mode)
        {
            try
            {
                Class1 raw = new Class1();
                // Only the first character of the drive root, for example 'E' from "E:\", is
                // passed as the drive letter; any nonzero status is shown to the user together
                // with `getLastError`.
                int status = raw.Init((sbyte)fileCode.ToCharArray(0, 1)[0]);
                if (status != 0)
                {
                    MessageBox.Show(Properties.Resources.CANNOT_ACCESS_RAW + " 1 - " + status+" - "+raw.getLastError());
                    mode = 0;
                    return null;
                }
                
                // The drive's sector count is taken as sectors per cluster times total clusters,
                // the same product `MenueDrive_Click` reports. The request is clamped so it does
                // not run past it: with 1,000 sectors, cursor 990 and chunk size 64, `chunkSize`
                // becomes 10.
                if(cursor + chunkSize > raw.GetSectorsPerCluster() * raw.GetTotalNumberOfClusters())
                {
                    // A cursor at or beyond the end gives zero or less, which throws below and
                    // reaches the catch, returning null.
                    chunkSize = (int)(raw.GetSectorsPerCluster() * raw.GetTotalNumberOfClusters() - cursor);
                    if(chunkSize <= 0)
                    {
                        throw new Exception("Ungültige NAchberechnung der Uploadgröße. "+ raw.GetSectorsPerCluster()+"  "+raw.GetTotalNumberOfClusters()+ " " + cursor+" "+chunkSize);
                    }
                }

                // From here on sizes are in bytes: 10 sectors of 512 bytes give `chunkBytes`
                // 5,120.
                uint size = raw.GetBytesPerSector();
                uint chunkBytes = (uint)chunkSize * size;
                // One row per read attempt, so up to `BUFFER_READ_ATTEMPTS` copies of the range
                // are kept for the vote below.
                byte[,] buffers = new byte[BUFFER_READ_ATTEMPTS, chunkBytes];
                byte[] result = new byte[chunkBytes];
                bool blockHasDifference = false;
                // The native buffer is sized in sectors, matching `chunkSize`, and is filled by
                // each `ReadSectors` call.
                int raw_status = raw.AllocateBuffer((uint)chunkSize);
                if (raw_status != 0)
                {
                    MessageBox.Show(Properties.Resources.CANNOT_ACCESS_RAW + " 2 - " + raw_status+ " - " + raw.getLastError());
                    mode = 0;
                    return null;
                }
                bool passed = false;
                bool[] readPassed = new bool[BUFFER_READ_ATTEMPTS];
                // Each attempt rereads the same byte offset, `cursor * size`. A failed attempt is
                // only flagged in `readPassed` and left out of the vote, so one good read is
                // enough to continue.
                for (int a = 0; a < BUFFER_READ_ATTEMPTS; a++)
                {
                    if (raw.ReadSectors(cursor * size) == 0)
                    {
                        unsafe
                        {
                            byte* buffer = raw.GetBuffer();
                            // The uniform-block test compares each byte with the first byte of the
                            // same read; a difference found in any successful read marks the whole
                            // chunk as mixed.
                            byte comp = *buffer;
                            for (int b = 0; b < chunkBytes; b++)
                            {
                                buffers[a, b] = buffer[b];
                                // After the first difference only the copying continues; the
                                // comparison is skipped for the remaining bytes.
                                if(!blockHasDifference)
                                {
                                    if(buffer[b] != comp)
                                    {
                                        blockHasDifference = true;
                                    }
                                }
                            }
                        }
                        passed = true;
                        readPassed[a] = true;
                    }
                }
                // Only when all attempts failed is the chunk abandoned, which also stops this
                // session's upload loop.
                if (!passed)
                {
                    MessageBox.Show(Properties.Resources.CANNOT_ACCESS_RAW + " 3");
                    mode = 0;
                    return null;
                }
                // For each byte position, counts how often each value occurs across the successful
                // reads and keeps the most frequent one. On a tie, the value that reached the top
                // count first wins: reads A,B,B,A give B, and reads A,B,A,B give A.
                for (int c = 0; c < chunkBytes; c++)
                {
                    int highestValue = -1;
                    // This starting value is always replaced, because at least one read passed and
                    // its first count, 1, exceeds -1.
                    byte pickedValue = (byte)((buffers[0, 0] + 100) % 256);
                    byte[] usageCount = new byte[256];
                    for (int d = 0; d < BUFFER_READ_ATTEMPTS; d++)
                    {
                        if (!readPassed[d])
                        {
                            continue;
                        }
                        // The counters are bytes and are created anew for each position, so with
                        // four attempts no count goes above 4.
                        usageCount[buffers[d, c]]++;
                        if (usageCount[buffers[d, c]] > highestValue)
                        {
                            highestValue = usageCount[buffers[d, c]];
                            pickedValue = buffers[d, c];
                        }
                    }
                    result[c] = pickedValue;
                }
                // The drive handle is closed only on this success path; each call creates its own
                // `Class1` instance.
                raw.Close();

                GC.Collect();
                // Same encoding as in `uploadFile`: a uniform block becomes an empty array with
                // `mode` set to its length in bytes, not in sectors.
                mode = blockHasDifference ? 0 : (int)chunkBytes;
                return blockHasDifference ? result : new byte[0];
            }
            catch (Exception e)
            {
                Connector.ErrorOccured(e);
                mode = 0;
                return null;
            }
        }

        /// <summary>
        /// Shows the image groups of one session, or returns to the normal view when `guid` is
        /// null. The view is reset first. It then asks for the group count and fetches each group's
        /// images into `imageGroups`. The login menu stays disabled while the group panel is
        /// visible.
        /// </summary>
        public async Task ShowSessionImages(string guid)
        {
            try
            {
                ListGroupsPanel.Visibility = Visibility.Hidden;
                MenueLogin.IsEnabled = true;
                imageGroups.Clear();
                ButtonImagesCheckout.Tag = null;
                // Passing null only performs the reset above, which is how the back button and a
                // finished checkout leave the image view.
                if (guid != null)
                {
                    var response = await Connector.DoRequest("MOB_GETGROUPCOUNT", null, guid);
                    if (response.Success)
                    {
                        int count = response.PropertyInt("count");
                        ListGroupsPanel.Visibility = Visibility.Visible;
                        MenueLogin.IsEnabled = false;
                        // The loop runs from 0 up to and including `count`, so a count of 2
                        // requests groups 0, 1 and 2. A group whose info request fails is left out
                        // without an error.
                        for (int i = 0; i <= count; i++)
                        {
                            ImageGroupType group = new ImageGroupType(guid, i);
                            response = await Connector.DoRequest("MOB_GETGROUPINFO", null, guid, new JObject(new JProperty("group", i)));
                            if (response.Success)
                            {
                                List<ResponseTypeImage> imagelist = response.Response["images"].ToObject<List<ResponseTypeImage>>();
                                foreach (ResponseTypeImage image in imagelist)
                                {
                                    // The size label is built as width "x" height, so an image of
                                    // 640 by 480 shows "640x480".
                                    ImageType img = new ImageType(group, image.id, image.ch, image.wd + "x" + image.ht);
                                    group.Images.Add(img);
                                }
                                imageGroups.Add(group);
                            }
                        }
                    }
                    // Runs even when the group count request failed; it sets the checkout button's
                    // state and stores `guid` in its Tag for the checkout handler.
                    UpdateCheckoutButton(guid);
                }
            }
            catch (Exception e)
            {
                Connector.ErrorOccured(e);
                ListGroupsPanel.Visibility = Visibility.Hidden;
                MenueLogin.IsEnabled = true;
                imageGroups.Clear();
                ButtonImagesCheckout.Tag = null;
            }
        }

        /// <summary>
        /// Sends the sessions it already holds to the server and applies the returned changes. ADD
        /// entries are inserted at the top, REMOVE entries are deleted by `gd`, and any other entry
        /// overwrites only the fields it carries. `ButtonNewSession` is enabled only after a
        /// successful reply for a logged-in client.
        /// </summary>
        public async Task UpdateSessionList()
        {
            try
            {
                if (ClientID != null)
                {
                    // Checks the local list for a repeated `gd`; the first duplicate found stops
                    // the scan.
                    List<String> existingIDs = new List<String>();
                    bool clear = false;
                    foreach (SessionType session in sessions)
                    {
                        if (existingIDs.Contains(session.gd))
                        {
                            clear = true;
                            break;
                        }
                        existingIDs.Add(session.gd);
                    }
                    // If any duplicate exists, the whole list is dropped, so the request sends an
                    // empty list and the reply fills it again through ADD entries.
                    if (clear)
                    {
                        sessions.Clear();
                    }

                    // The local list, serialized without null fields, is what the server compares
                    // against when it builds the change list.
                    var response = await Connector.DoRequest("MOB_GETSESSIONS", ClientID, null, new JObject(new JProperty("sessions", JArray.FromObject(sessions, JsonSerializerCache))));

                    if (response.Success)
                    {
                        List<SessionType> newSessions = response.Response["sessions"].ToObject<List<SessionType>>();
                        foreach (SessionType session in newSessions)
                        {
                            // `op` is cleared before insertion, so the stored session does not
                            // carry an ADD marker into the next request.
                            if (session.op == ResponseTypeSessionsOperation.ADD) //new element
                            {
                                session.op = null;
                                sessions.Insert(0, session);
                            }
                            else if (session.op == ResponseTypeSessionsOperation.REMOVE) //deleted element
                            {
                                foreach (SessionType oldSession in sessions)
                                {
                                    if (oldSession.gd == session.gd)
                                    {
                                        sessions.Remove(oldSession);
                                        break;
                                    }
                                }
                            }
                            else //element changed
                            {
                                // For a changed session, only the non-null fields of the reply are
                                // copied. A field left null by the server keeps its old local
                                // value, and a `gd` not held locally is ignored.
                                foreach (SessionType oldSession in sessions)
                                {
                                    if (oldSession.gd == session.gd)
                                    {
                                        if (session.or != null)
                                        {
                                            oldSession.or = session.or;
                                        }
                                        if (session.pr != null)
                                        {
                                            oldSession.pr = session.pr;
                                        }
                                        if (session.nf != null)
                                        {
                                            oldSession.nf = session.nf;
                                        }
                                        if (session.st != null)
                                        {
                                            oldSession.st = session.st;
                                        }
                                        if (session.ac != null)
                                        {
                                            oldSession.ac = session.ac;
                                        }
                                        break;
                                    }
                                }
                            }
                        }
                        // Creating a session is allowed only after the list was loaded for a valid
                        // client; a failed reply or a missing client ID disables the button.
                        ButtonNewSession.IsEnabled = true;
                    }
                    else
                    {
                        ButtonNewSession.IsEnabled = false;
                    }
                }
                else
                {
                    ButtonNewSession.IsEnabled = false;
                }
            }
            catch (Exception e)
            {
                Connector.ErrorOccured(e);
            }
        }
        /// <summary>
        /// Derives the upload panel from `UploadGUID`. With no session the lists are cleared and
        /// the hints, hand cursors and recovery menu are turned off. Otherwise the session's files
        /// are fetched and sorted into the two lists, and the panel is enabled even when that fetch
        /// failed.
        /// </summary>
        public async Task UpdateUploadView()
        {
            try
            {
                if (UploadGUID == null)
                {
                    HintUploadPattern.Visibility = Visibility.Collapsed;
                    HintUploadDamaged.Visibility = Visibility.Collapsed;
                    GridPattern.Cursor = null;
                    GridDamaged.Cursor = null;
                    damagedFiles.Clear();
                    patternFiles.Clear();
                    MenueRecovery.IsEnabled = false;
                }
                else
                {
                    // The lists are replaced only on a successful reply, so a failed request
                    // leaves the previous contents in place.
                    var response = await Connector.DoRequest("MOB_GETFILES", null, UploadGUID);
                    if (response.Success)
                    {
                        List<ResponseTypeSessionFile> files = response.Response["files"].ToObject<List<ResponseTypeSessionFile>>();
                        damagedFiles.Clear();
                        patternFiles.Clear();
                        AddFilesToLists(files);
                    }
                    GridPattern.Cursor = Cursors.Hand;
                    GridDamaged.Cursor = Cursors.Hand;
                    HintUploadPattern.Visibility = Visibility.Visible;
                    HintUploadDamaged.Visibility = Visibility.Visible;
                    MenueRecovery.IsEnabled = true;
                }
                // The start button is refreshed on both paths; the call is not awaited, so this
                // method can finish before the button's state is set.
                UpdateUploadButton();
            }
            catch (Exception e)
            {
                Connector.ErrorOccured(e);
            }
        }

        /// <summary>
        /// The start button depends only on the server's MOB_GETSESSIONCANSTART answer for the
        /// edited session; with no session it stays disabled.
        /// </summary>
        private async Task UpdateUploadButton()
        {
            if (UploadGUID == null)
            {
                ButtonStartUpload.IsEnabled = false;
            }
            else
            {
                var response = await Connector.DoRequest("MOB_GETSESSIONCANSTART", null, UploadGUID);
                ButtonStartUpload.IsEnabled = response.Success;
            }
        }
        /// <summary>
        /// Removes files from the list matching their type: pattern files from `patternFiles`, all
        /// others from `damagedFiles`.
        /// </summary>
        private void RemoveFilesFromList(List<ResponseTypeSessionFile> files)
        {
            foreach (ResponseTypeSessionFile file in files)
            {
                if (file.tp == FileItemType.PATTERN)
                {
                    patternFiles.Remove(file);
                }
                else
                {
                    damagedFiles.Remove(file);
                }
            }
        }
        /// <summary>
        /// Decodes each file name from Base64 in place and adds the file to the list for its type.
        /// The objects must come straight from a server reply; passing the same objects twice would
        /// decode their names twice.
        /// </summary>
        private void AddFilesToLists(List<ResponseTypeSessionFile> files)
        {
            foreach (ResponseTypeSessionFile file in files)
            {
                file.nm = file.nm.FromBase64();
                if (file.tp == FileItemType.PATTERN)
                {
                    patternFiles.Add(file);
                }
                else
                {
                    damagedFiles.Add(file);
                }
            }
            // Every change to the file lists rechecks whether the session can start.
            UpdateUploadButton();
        }

        /// <summary>
        /// Lets the user pick files for the edited session and does nothing when no session is
        /// open. Pattern files are restricted to one JPEG and replace any existing pattern file.
        /// Damaged files allow several files of any type. Zero-length files are dropped with one
        /// warning after the rest were added.
        /// </summary>
        async Task OpenFileChooser(FileItemType type)
        {
            if (UploadGUID != null)
            {
                bool foundEmptyFiles = false;
                OpenFileDialog dlg = new OpenFileDialog();
                // A null filter shows all files; only the pattern choice filters on JPEG
                // extensions.
                dlg.Filter = type == FileItemType.PATTERN ? "JPEG Files|*.jpg;*.jpeg" : null;
                dlg.Multiselect = type != FileItemType.PATTERN;
                dlg.Title = type != FileItemType.PATTERN ? Properties.Resources.OPENFILE_DAMAGED : Properties.Resources.OPENFILE_PATTERN;

                if (dlg.ShowDialog() == true)
                {
                    List<RequestTypeSessionFile> addFile = new List<RequestTypeSessionFile>();
                    foreach (string fileToPick in dlg.FileNames)
                    {
                        FileInfo fileInfo = new FileInfo(fileToPick);
                        // Empty files are skipped here and reported once after the loop, so one
                        // empty file does not stop the others from being added.
                        if (fileInfo.Length == 0)
                        {
                            foundEmptyFiles = true;
                            continue;
                        }
                        // For files the count is the byte length and the unit size is 1.
                        // `MenueDrive_Click` uses sectors and bytes per sector instead, so `ct *
                        // sz` gives the byte size in both cases.
                        addFile.Add(new RequestTypeSessionFile(fileInfo.Length, 1, fileInfo.Name, fileInfo.FullName, type));
                    }
                    if (addFile.Count > 0)
                    {
                        //only one pattern file - multiple not supported (yet)
                        if (type == FileItemType.PATTERN)
                        {
                            // The old pattern files are deleted on the server one by one before
                            // the new one is added, and only then removed locally. This keeps at
                            // most one pattern file in the session.
                            List<ResponseTypeSessionFile> filesToRemove = new List<ResponseTypeSessionFile>();

                            foreach (ResponseTypeSessionFile patternFile in patternFiles)
                            {
                                await Connector.DoRequest("MOB_REMOVEFILE", null, UploadGUID, new JObject(new JProperty("fg", patternFile.gd)));
                                filesToRemove.Add(patternFile);
                            }
                            RemoveFilesFromList(filesToRemove);
                        }
                        // Awaited so that the empty-file warning below appears after the server
                        // has accepted the other files.
                        await AddFilesToServer(addFile);
                    }
                    if (foundEmptyFiles)
                    {
                        MessageBox.Show(Properties.Resources.OPENFILE_EMPTY, Properties.Resources.MSG_INFO, MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
        }

        /// <summary>
        /// Sends new files to the server and applies its reply. Files listed under "remove" are
        /// taken out of both lists, and the files in "files" are added. Names and paths are
        /// Base64-encoded in place, so the same request objects must not be sent twice.
        /// </summary>
        private async Task AddFilesToServer(IEnumerable<RequestTypeSessionFile> files)
        {
            foreach(RequestTypeSessionFile file in files)
            {
                // Both the display name and the path or drive root are encoded; `PerformUpload`
                // later receives the path back Base64-encoded in "fc".
                file.nm = file.nm.ToBase64();
                file.cd = file.cd.ToBase64();
            }
            // The session GUID is read at request time; if `UploadGUID` changes meanwhile, the
            // files go to the session that is current when this line runs.
            var result = await Connector.DoRequest("MOB_ADDFILES", null, UploadGUID, new JObject(new JProperty("files", JArray.FromObject(files, JsonSerializerCache))));
            if (result.Success)
            {
                List<ResponseTypeSessionFile> remove = new List<ResponseTypeSessionFile>();
                // The server may replace existing files; their ids can be in either list, so both
                // are searched.
                List<String> removeIDs = result.Response["remove"].ToObject<List<String>>();
                foreach (String gd in removeIDs)
                {
                    foreach (ResponseTypeSessionFile file in patternFiles)
                    {
                        if(file.gd == gd)
                        {
                            remove.Add(file);
                        }
                    }
                    foreach (ResponseTypeSessionFile file in damagedFiles)
                    {
                        if (file.gd == gd)
                        {
                            remove.Add(file);
                        }
                    }
                }
                RemoveFilesFromList(remove);
                // The reply's file objects are new instances, so `AddFilesToLists` decodes their
                // names exactly once.
                AddFilesToLists(result.Response["files"].ToObject<List<ResponseTypeSessionFile>>());
            }
        }
        private void ButtonClientLoginCancel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                PopupLogin.IsOpen = false;
            }
            catch (Exception ex)
            {
                Connector.ErrorOccured(ex);
            }
        }

        /// <summary>
        /// Normalizes the typed ID and accepts it only if `Connector.IsValidID` passes and the
        /// server answers OK. It then stores it, resets the edited session and reloads both views;
        /// any other outcome shows the invalid-ID warning.
        /// </summary>
        private async void ButtonClientLoginOk_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                bool invalid = true;
                // Uppercases the text and strips line breaks and spaces, so " ab12 cd\n" becomes
                // "AB12CD".
                String newID = TextLoginID.Text.ToUpper().Replace("\r\n", "").Replace("\n", "").Replace(" ", "");
                if (Connector.IsValidID(newID))
                {
                    var resp = await Connector.DoRequest("MOB_CHECK_CLIENT_ID", newID);
                    // Only the OK state counts; any other state, including other non-error states,
                    // is treated as invalid.
                    if (resp.State == ResponseState.OK)
                    {
                        // The ID is saved to settings before `LoadClientID` runs. Clearing
                        // `UploadGUID` before `UpdateUploadView` makes the upload panel start
                        // empty for the new client.
                        ClientID = newID;
                        UploadGUID = null;
                        Connector.LoadClientID();
                        UpdateUploadView();
                        UpdateSessionList();
                        invalid = false;
                        PopupLogin.IsOpen = false;
                    }
                }
                if (invalid)
                {
                    MessageBox.Show(Properties.Resources.INVALID_CLIENT_ID, Properties.Resources.MSG_INFO, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                Connector.ErrorOccured(ex);
            }
        }
        private void ButtonAddDrivesCancel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                PopupSelectDrive.IsOpen = false;
            }
            catch (Exception ex)
            {
                Connector.ErrorOccured(ex);
            }
        }
        /// <summary>
        /// Adds each selected drive to the edited session in its own request. A drive whose `ct *
        /// sz` exceeds the size limit is skipped with a warning unless "nomaxsize" was given. The
        /// popup closes before the requests finish, and all of them are awaited together.
        /// </summary>
        private async void ButtonAddDrivesOk_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                IEnumerable<RequestTypeSessionFile> addFile = DrivesList.SelectedItems.Cast<RequestTypeSessionFile>();
                List<Task> adds = new List<Task>();

                foreach (RequestTypeSessionFile file in addFile)
                {
                    // `ct` is the sector count and `sz` the bytes per sector, both set in
                    // `MenueDrive_Click`. A drive over the limit shows one warning each.
                    if (!MAX_DATA_CARRIER_SIZE_NOLIMIT && file.ct * file.sz > MAX_DATA_CARRIER_SIZE)
                    {
                        MessageBox.Show(Properties.Resources.MEMORY_CARD_TO_BIG, Properties.Resources.MSG_INFO, MessageBoxButton.OK, MessageBoxImage.Warning);
                        continue;
                    }

                    // The requests run concurrently, so the order in which drives appear in the
                    // damaged list follows the server's replies, not the selection order.
                    adds.Add(AddFilesToServer(new List<RequestTypeSessionFile> { file }));
                }
                PopupSelectDrive.IsOpen = false;
                await Task.WhenAll(adds);
            }
            catch (Exception ex)
            {
                Connector.ErrorOccured(ex);
            }
        }
        /// <summary>
        /// Returns true when the process already runs as administrator. Otherwise it asks the user
        /// and, on Yes, starts the same executable elevated with the "runas" verb and shuts this
        /// instance down. It returns false in every non-admin case, so callers stop their current
        /// action.
        /// </summary>
        private bool checkAdminRights()
        {
            // Only a positive answer is cached; a false result is checked again next time, because
            // the user may have declined earlier.
            if (hasAdminRights)
            {
                return true;
            }
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            hasAdminRights = principal.IsInRole(WindowsBuiltInRole.Administrator);
            if (!hasAdminRights)
            {
                if (MessageBox.Show(Properties.Resources.ADMINRIGHTS_NEEDED, Properties.Resources.MSG_INFO, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                {
                    return false;
                }

                // The new process receives every argument of this one joined by spaces, including
                // element zero, the executable path, which matches no switch in the constructor.
                string arguments = "";
                foreach (string s in Environment.GetCommandLineArgs())
                {
                    arguments += s + " ";
                }

                ProcessStartInfo proc = new ProcessStartInfo(Application.ResourceAssembly.Location);
                proc.Arguments = arguments;
                proc.UseShellExecute = true;
                // With `UseShellExecute` true, "runas" asks Windows for elevation. If the user
                // refuses the prompt, `Process.Start` throws and the catch shows the restart
                // warning while this instance keeps running.
                proc.Verb = "runas";
                try
                {
                    Process.Start(proc);
                    Application.Current.Shutdown();
                }
                catch (Exception)
                {
                    MessageBox.Show(Properties.Resources.CANNOT_RESTART_APP, Properties.Resources.MSG_INFO, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                // False is also returned after a successful restart, because this instance is
                // shutting down and must not continue the action.
                return false;
            }
            return true;
        }
        /// <summary>
        /// Returns the active language code from `CultureResources` and falls back to "en" after
        /// reporting any exception.
        /// </summary>
        public string GetLanguage
        {
            get
            {
                try
                {
                    return CultureResources.GetLanguage();
                }
                catch (Exception e)
                {
                    
                    Connector.ErrorOccured(e);
                }
                return "en";
            }
        }
        private void openBrowser(String url)
        {
            try
            {
                Process.Start(url);
            }
            catch (Exception)
            {
                MessageBox.Show(Properties.Resources.CANNOT_OPEN_BROWSER, Properties.Resources.MSG_INFO, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        #region MenuHandler
        private void MenueLogin_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                PopupLogin.IsOpen = true;
            }
            catch (Exception ex)
            {
                Connector.ErrorOccured(ex);
            }
        }
        /// <summary>
        /// Switches the UI culture and then rebuilds state that carries language-dependent data.
        /// Clearing `sessions` first makes `UpdateSessionList` send an empty list, so the server
        /// reports all sessions again. The menu text always names the other language.
        /// </summary>
        private void MenueLanguage_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                CultureResources.ChangeCulture(Connector);
                // Without this clear, the sessions already held would be kept and only changes
                // applied to them.
                sessions.Clear();
                UpdateSessionList();
                Connector.LoadClientID();
                if (CultureResources.localCultureActive)
                {
                    MenueLanguage.Header = "Switch to English";
                }
                else
                {
                    MenueLanguage.Header = "Switch to local language";
                }
            }
            catch (Exception ex)
            {
                Connector.ErrorOccured(ex);
            }
        }
        private void MenuePricelist_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The order page URL carries the language and, when logged in, the client ID as
                // "cl".
                openBrowser(Connector.WWWURL + "?ln=" + GetLanguage + "&st=order" + (ClientID != null ? "&cl=" + ClientID : ""));
            }
            catch (Exception ex)
            {
                Connector.ErrorOccured(ex);
            }
        }
        private void MenuExit_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                Connector.ErrorOccured(ex);
            }
        }
        private void MenuWWW_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                openBrowser(Connector.WWWURL+"?ln="+GetLanguage+"&st=imprint"+ (ClientID != null ? "&cl=" + ClientID : "")+"#company");
            }
            catch (Exception ex)
            {
                Connector.ErrorOccured(ex);
            }
        }
        private void MenueEMail_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The subject line carries the first six characters of the client ID, when one is
                // set, and the version as "W3.5.0". Any failure to start the mail handler shows a
                // warning instead of an error report.
                Process.Start(Uri.EscapeUriString(String.Format("mailto:{0}?Subject={1}", "support@mail.example", "VELVADOR JPEG Image Repair - [" + (ClientID != null ? ClientID.Substring(0, 6) : "") + " / " + VERSION + "." + REVISION + "]")));
            }
            catch (Exception)
            {
                MessageBox.Show(Properties.Resources.CANNOT_OPEN_MAIL, Properties.Resources.MSG_INFO, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        private void MenuPP_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                openBrowser(Connector.WWWURL + "privacypolicy.html");
            }
            catch (Exception ex)
            {
                Connector.ErrorOccured(ex);
            }
        }
        #endregion
        /// <summary>
        /// Lists the drives that `Class1` can open, for the drive popup. It needs administrator
        /// rights and returns early without them. Each drive becomes a `RequestTypeSessionFile`
        /// with its sector count and sector size, so `ct * sz` is its byte size.
        /// </summary>
        private void MenueDrive_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // `checkAdminRights` may restart the application elevated; in that case the popup
                // is never shown.
                if (!checkAdminRights())
                {
                    return;
                }
                DriveInfo[] allDrives = DriveInfo.GetDrives();
                driveList.Clear();
                for (int c = 0; c < allDrives.Count(); c++)
                {
                    try
                    {
                        Class1 raw = new Class1();
                        // As in `uploadDrive`, only the first character of the root, the drive
                        // letter, is passed to `Init`. A nonzero status leaves the drive out of
                        // the list without a message.
                        int status = raw.Init((sbyte)allDrives[c].RootDirectory.ToString().ToCharArray(0, 1)[0]);
                        if (status == 0)
                        {
                            uint bytesPerSector = raw.GetBytesPerSector();
                            // The cast happens before the multiplication, so the product is
                            // computed in 64 bits and cannot wrap for large drives.
                            long sectorsCount = (long)raw.GetSectorsPerCluster() * raw.GetTotalNumberOfClusters();
                            raw.Close();

                            // The label shows the root, formatted total size and drive type; the
                            // root itself is stored as the code that `PerformUpload` later gets
                            // back in "fc".
                            driveList.Add(new RequestTypeSessionFile(sectorsCount, (int)bytesPerSector, allDrives[c].RootDirectory.ToString() + " (" + allDrives[c].TotalSize.GetFormattedStorageSize() + " " + allDrives[c].DriveType.ToString() + ")", allDrives[c].RootDirectory.ToString(), FileItemType.DRIVE));
                        }
                    }
                    catch
                    {

                    }
                }
                // Drives that throw, for example not-ready drives whose `TotalSize` fails, are
                // dropped by the empty catch. The popup opens even when the list is empty.
                PopupSelectDrive.IsOpen = true;
            }
            catch (Exception ex)
            {
                Connector.ErrorOccured(ex);
            }
        }
        private async void MenueAddFiles_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await OpenFileChooser(FileItemType.FILE);
            }
            catch (Exception ex)
            {
                Connector.ErrorOccured(ex);
            }
        }
        private async void MenueAddPattern_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await OpenFileChooser(FileItemType.PATTERN);
            }
            catch (Exception ex)
            {
                Connector.ErrorOccured(ex);
            }
        }
        /// <summary>
        /// Creates a new session for the logged-in client, tagged with source "WIN32" and the
        /// current language. It makes the new session the edited one and refreshes both views.
        /// </summary>
        private async void ButtonNewSession_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var response = await Connector.DoRequest("MOB_NEWSESSION", ClientID, null, new JObject(new JProperty("source", "WIN32"),new JProperty("ln",GetLanguage)));

                if (response.Success)
                {
                    // The new GUID must be set before `UpdateUploadView` runs, because that method
                    // reads `UploadGUID`.
                    UploadGUID = response.Property("guid");
                    UpdateUploadView();
                    UpdateSessionList();
                }
            }
            catch (Exception ex)
            {
                Connector.ErrorOccured(ex);
            }
        }
        /// <summary>
        /// Starts processing of the edited session. On success the session is no longer editable,
        /// so `UploadGUID` is cleared. A failure reply that includes "trial" shows the trial limit
        /// message with that value.
        /// </summary>
        private async void ButtonStartUpload_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (UploadGUID != null)
                {
                    var response = await Connector.DoRequest("MOB_STARTUPLOAD", null, UploadGUID);
                    if (response.Success)
                    {
                        // Clearing the GUID before `UpdateUploadView` at the end empties the
                        // upload panel.
                        UploadGUID = null;
                        UpdateSessionList();
                    }
                    else if(response.State == ResponseState.ERROR && response.PropertyExists("trial"))
                    {
                        MessageBox.Show(String.Format(Properties.Resources.TRIAL_LIMIT_CAPTION, response.Property("trial")), Properties.Resources.FREE_TRIAL, MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                // Runs in every case, including when no session was open, so the panel always
                // matches `UploadGUID` afterwards.
                UpdateUploadView();
            }
            catch (Exception ex)
            {
                Connector.ErrorOccured(ex);
            }
        }
        /// <summary>
        /// A click on the damaged-files area opens the same chooser as the menu; the handler
        /// ignores its null arguments.
        /// </summary>
        private void FilesDamaged_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                MenueAddFiles_Click(null, null);
            }
            catch (Exception ex)
            {
                Connector.ErrorOccured(ex);
            }
        }

        private void FilesPattern_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                MenueAddPattern_Click(null, null);
            }
            catch (Exception ex)
            {
                Connector.ErrorOccured(ex);
            }
        }

        /// <summary>
        /// Removes the clicked file, taken from the button's DataContext, from the edited session
        /// on the server and then from the local list. The local list is updated whether or not the
        /// server request succeeded.
        /// </summary>
        private async void ButtonRemoveFile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (UploadGUID != null)
                {
                    ResponseTypeSessionFile file = (sender as FrameworkElement).DataContext as ResponseTypeSessionFile;
                    if (file != null)
                    {
                        await Connector.DoRequest("MOB_REMOVEFILE", null, UploadGUID, new JObject(new JProperty("fg", file.gd)));
                        // `RemoveFilesFromList` picks the list by file type, so one call works for
                        // both pattern and damaged files.
                        RemoveFilesFromList(new List<ResponseTypeSessionFile> { file });
                        UpdateUploadButton();
                    }
                }
            }
            catch (Exception ex)
            {
                Connector.ErrorOccured(ex);
            }
        }
        /// <summary>
        /// Opens the clicked session for editing without checking its state, unlike
        /// `SessionList_SelectionChanged`, which only allows INIT sessions.
        /// </summary>
        private void ButtonSessionEdit_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SessionType session = (sender as FrameworkElement).DataContext as SessionType;
                if (session != null)
                {
                    UploadGUID = session.gd;
                    UpdateUploadView();
                }

            }
            catch (Exception ex)
            {
                Connector.ErrorOccured(ex);
            }
        }
        /// <summary>
        /// Shows the image groups of the clicked session; the returned task is not awaited, so
        /// errors inside it are reported by `ShowSessionImages` itself.
        /// </summary>
        private void ButtonSessionView_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SessionType session = (sender as FrameworkElement).DataContext as SessionType;
                if (session != null)
                {
                    ShowSessionImages(session.gd);
                }
            }
            catch (Exception ex)
            {
                Connector.ErrorOccured(ex);
            }
        }

        /// <summary>
        /// Starts the clicked session like `ButtonStartUpload_Click`, but with that session's GUID.
        /// `UploadGUID` is cleared on success even if another session was being edited, and the
        /// upload view is refreshed in every case.
        /// </summary>
        private async void ButtonSessionStart_Click(object sender, RoutedEventArgs e)
        {

            try
            {
                SessionType session = (sender as FrameworkElement).DataContext as SessionType;
                if (session != null)
                {
                    var response = await Connector.DoRequest("MOB_STARTUPLOAD", null, session.gd);
                    if (response.Success)
                    {
                        UploadGUID = null;
                        UpdateSessionList();
                    }
                    else if (response.State == ResponseState.ERROR && response.PropertyExists("trial"))
                    {
                        MessageBox.Show(String.Format(Properties.Resources.TRIAL_LIMIT_CAPTION, response.Property("trial")), Properties.Resources.FREE_TRIAL, MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    UpdateUploadView();
                }
            }
            catch (Exception ex)
            {
                Connector.ErrorOccured(ex);
            }
        }

        /// <summary>
        /// Asks the server to copy the clicked session with source "WIN32" and the current
        /// language. The copy becomes the edited session, and both views are refreshed.
        /// </summary>
        private async void ButtonSessionClone_Click(object sender, RoutedEventArgs e)
        {

            try
            {
                SessionType session = (sender as FrameworkElement).DataContext as SessionType;
                if (session != null)
                {
                    var response = await Connector.DoRequest("MOB_CLONESESSION", null, session.gd, new JObject(new JProperty("source", "WIN32"), new JProperty("ln", GetLanguage)));

                    if (response.Success)
                    {
                        UploadGUID = response.Property("guid");
                        UpdateUploadView();
                        UpdateSessionList();
                    }
                }
            }
            catch (Exception ex)
            {
                Connector.ErrorOccured(ex);
            }
        }

        /// <summary>
        /// Deletes the clicked session after a Yes/No confirmation. If it was the edited session,
        /// the upload panel is cleared as well; the session list is refreshed only after a
        /// successful delete.
        /// </summary>
        private async void ButtonSessionDelete_Click(object sender, RoutedEventArgs e)
        {

            try
            {
                // Declining returns before the session is even read from the DataContext, so
                // nothing is sent.
                if (MessageBox.Show(Properties.Resources.SESSIONACTION_DELETE_CONFIRM, Properties.Resources.MSG_INFO, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    return;
                }

                SessionType session = (sender as FrameworkElement).DataContext as SessionType;
                if (session != null)
                {
                    var response = await Connector.DoRequest("MOB_DELETESESSION", null, session.gd);
                    if (response.Success)
                    {
                        // Only the session being edited needs its panel cleared; deleting another
                        // session leaves the upload view as it is.
                        if (UploadGUID == session.gd)
                        {
                            UploadGUID = null;
                            UpdateUploadView();
                        }

                        UpdateSessionList();
                    }
                }
            }
            catch (Exception ex)
            {
                Connector.ErrorOccured(ex);
            }
        }
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                openBrowser(e.Uri.AbsoluteUri);
                e.Handled = true;
            }
            catch (Exception ex)
            {
                Connector.ErrorOccured(ex);
            }
        }

        /// <summary>
        /// Makes the selected session editable only while its state is INIT. Any other state, or no
        /// selection at all, clears `UploadGUID`, and the upload view is refreshed in every case.
        /// </summary>
        private void SessionList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                SessionType session = (sender as ListBox).SelectedItem as SessionType;
                if (session != null)
                {
                    // Sessions past INIT keep their files visible only through the image view; the
                    // upload panel is emptied for them.
                    if (session.st == EnumState.INIT)
                    {
                        UploadGUID = session.gd;
                        UpdateUploadView();
                    }
                    else
                    {
                        UploadGUID = null;
                        UpdateUploadView();
                    }
                }
                else
                {
                    UploadGUID = null;
                    UpdateUploadView();
                }
            }
            catch (Exception ex)
            {
                Connector.ErrorOccured(ex);
            }
        }
        private void ButtonSessionPurchase_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                MenuePricelist_Click(null,null);
            }
            catch (Exception ex)
            {
                Connector.ErrorOccured(ex);
            }
        }

        private void HeaderID_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                MenuePricelist_Click(null, null);
            }
            catch (Exception ex)
            {
                Connector.ErrorOccured(ex);
            }
        }

        /// <summary>
        /// Opens the image's preview location in the browser; buttons whose DataContext is not an
        /// `ImageType` do nothing.
        /// </summary>
        private void ImageButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ImageType image = (sender as Button).DataContext as ImageType;
                if (image != null)
                {
                    openBrowser(image.Preview);
                }
            }
            catch (Exception ex)
            {
                Connector.ErrorOccured(ex);
            }
        }

        /// <summary>
        /// Toggles the checkout mark of one image on the server unless the image is already bought.
        /// The image takes the state the server returns, and the checkout button is then refreshed
        /// for that image's session.
        /// </summary>
        private async void CheckoutButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ImageType image = (sender as Button).DataContext as ImageType;
                // Bought images cannot be toggled, so no request is sent for them.
                if (image != null && image.Checkout != CheckoutState.BOUGHT)
                {
                    var result = await Connector.DoRequest("MOB_TOGGLECHECKOUT", null, image.Group.Guid, new JObject(new JProperty("i", image.Index)));
                    if (result.Success)
                    {
                        // The state comes from the server's integer "checkout" value rather than
                        // being flipped locally, so client and server cannot drift apart.
                        image.Checkout = (CheckoutState)result.PropertyInt("checkout");
                        UpdateCheckoutButton(image.Group.Guid);
                    }
                }
            }
            catch (Exception ex)
            {
                Connector.ErrorOccured(ex);
            }
        }

        /// <summary>
        /// Asks the server for the checkout summary in EUR and enables the checkout button only
        /// when at least one image is marked. On success the session GUID goes into the button's
        /// Tag, where `ButtonImagesCheckout_Click` reads it.
        /// </summary>
        private async void UpdateCheckoutButton(string guid)
        {
            try
            {
                var result = await Connector.DoRequest("MOB_GETCHECKOUT", null, guid, new JObject(new JProperty("cur", "EUR")));
                if (result.Success)
                {
                    // The button stays disabled when "images" is 0.
                    ButtonImagesCheckout.IsEnabled = result.PropertyInt("images") > 0;
                    // The Tag is set only on success; after a failed request it keeps its earlier
                    // value, which `ShowSessionImages` resets to null.
                    ButtonImagesCheckout.Tag = guid;
                }
            }
            catch (Exception ex)
            {
                Connector.ErrorOccured(ex);
            }
        }

        /// <summary>
        /// Returns from the image view to the session view by passing null, which only resets the
        /// image panel.
        /// </summary>
        private void ButtonImagesBack_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ShowSessionImages(null);
            }
            catch (Exception ex)
            {
                Connector.ErrorOccured(ex);
            }
        }

        /// <summary>
        /// Runs checkout for the session stored in the button's Tag. Trial clients are offered the
        /// price list instead. With fewer available than needed credits, the price list is offered
        /// and the method stops. Otherwise the user confirms, and on a successful MOB_DOCHECKOUT
        /// the image view closes and the session list reloads.
        /// </summary>
        private async void ButtonImagesCheckout_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Trial clients never reach the server request; Yes or No, the method returns
                // after the dialog.
                if (Connector.ClientType == ClientType.CUSTOMER_TRIAL)
                {
                    if (MessageBox.Show(Properties.Resources.DOWNLOAD_NOT_IN_TRIAL, Properties.Resources.MSG_INFO, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        MenuePricelist_Click(null, null);
                    }
                    return;
                }
                else
                {
                    var response = await Connector.DoRequest("MOB_GETCHECKOUT", null, (string)this.ButtonImagesCheckout.Tag, new JObject(new JProperty("cur", "EUR")));
                    if (response.Success)
                    {
                        if (response.PropertyInt("images") > 0)
                        {
                            // For example, 3 available against 5 needed offers the price list; 5
                            // against 5 goes on to the confirmation dialog.
                            if(response.PropertyInt("available") < response.PropertyInt("needed"))
                            {
                                if (MessageBox.Show(Properties.Resources.DOWNLOAD_NOT_ENOUGH_CREDITS, Properties.Resources.MSG_INFO, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                                {
                                    MenuePricelist_Click(null, null);
                                }
                                return;
                            }
                            else if (MessageBox.Show(Properties.Resources.DOWNLOAD_CONFIRMATION, Properties.Resources.MSG_INFO, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                            {
                                // The same Tag GUID as the summary request is used, so the
                                // checkout applies to the session whose summary the user just
                                // confirmed.
                                response = await Connector.DoRequest("MOB_DOCHECKOUT", null, (string)this.ButtonImagesCheckout.Tag);
                                if (response.Success)
                                {
                                    // The image view is closed before the list refresh, so the
                                    // session view shows the updated session states.
                                    ShowSessionImages(null);
                                    UpdateSessionList();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Connector.ErrorOccured(ex);
            }
        }

        /// <summary>
        /// Opened by `UpdateAvailable` when the user agrees to get a newer version.
        /// </summary>
        private static string DOWNLOAD_LINK = "https://downloads.example/setup.zip";
    }
}
