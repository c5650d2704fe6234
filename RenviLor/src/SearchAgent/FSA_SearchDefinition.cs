/*
 * Implements a platform search definition backed by two local helper processes, fss and vcdssms,
 * whose signer certificates are first compared with that of the plugin assembly. The client to fss
 * is an FSSClientWrapper. Only the instance for which the static InstanceCount is 1 starts the
 * processes and the client. So the constructor prepares the start info, Init starts them, Search
 * uses them and Close stops them and counts the instance out. Search starts one asynchronous
 * search per camera queued in the IVA filter value, then blocks in ExecuteSearch until
 * _searchIsOngoing is cleared by finished notifications, a cancellation or ten seconds without any
 * notification. Notification handlers find the camera by transaction ID in _selectedCameras, emit
 * search results and update per-camera status, while criteria-change events keep the filter's
 * camera list in step with the scope.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Net;
using System.Text;
using System.Windows.Forms;
using RenviLor.Client;
using Ixdalin_FS_Components.Core;
using VideoOS.Platform;
using VideoOS.Platform.Admin;
using VideoOS.Platform.License;
using VideoOS.Platform.Login;
using VideoOS.Platform.Search;
using VideoOS.Platform.Search.Errors;

namespace RenviLor.SearchAgent
{
    public class FSA_SearchDefinition : SearchDefinition
    {
        /// <summary>
        /// Shared by every instance; filter values are looked up in SearchCriteria with this object
        /// as the key.
        /// </summary>
        internal static readonly FSA_SearchFilter_IVA IVASearchFilter = new FSA_SearchFilter_IVA();
        internal static readonly FSA_SearchFilter_Rule ResultsRuleFilter = new FSA_SearchFilter_Rule();
        internal static bool _rawData = true;
        /// <summary>
        /// Seconds without a result or status notification after which ExecuteSearch cancels the
        /// running search.
        /// </summary>
        private readonly int TIMEOUTVALUE = 10;
        /// <summary>
        /// Cameras of the current search and their IVA handlers. The notification handlers scan it
        /// for the handler whose transactionID matches, under a lock on the dictionary.
        /// </summary>
        private readonly Dictionary<Item, SearchHandlerIVA> _selectedCameras = new Dictionary<Item, SearchHandlerIVA>();

        private FSSClientWrapper _fssClientWrapper;
        private string _serverString = "localhost";
        private int _serverPort = 5678;
        private string _proxyString = "127.0.0.1";
        private int _proxyPort = 3554;

        /// <summary>
        /// Count of finished notifications in the current search; Search resets it to 0, and
        /// reaching _selectedCameras.Count ends the wait loop.
        /// </summary>
        public int NofFinishedCams { get; private set; }

        /// <summary>
        /// Created in Init; it is passed to vcdssms with -x, used to build the password encryption,
        /// and prefixes every line written to vcdssms standard input.
        /// </summary>
        private Guid _myCurrentGuid = Guid.Empty;
        /// <summary>
        /// Session of the search in progress; results, errors and log lines are tagged with it, and
        /// a new session cancels the old one.
        /// </summary>
        private Guid _activeSessionId = Guid.Empty;
        private const string _authenticationTokenMessageId = "Ixdalin.FSA.AuthenticationToken";
        /// <summary>
        /// Set when per-camera searches start, cleared by CancelCurrentSearch with tID 0 or when
        /// all cameras have finished; ExecuteSearch polls it.
        /// </summary>
        private bool _searchIsOngoing = false;
        internal static int InstanceCount { get; private set; }
        /// <summary>
        /// Time of the last result or status notification, also set when ExecuteSearch starts; used
        /// as the timeout reference.
        /// </summary>
        public DateTime UpdateTime { get; private set; }

        /// <summary>
        /// Ends a process tree depth first. A WMI query on ParentProcessID finds the direct
        /// children, each is handled recursively, and only then is pid itself killed. So for fss
        /// with one child, the child goes before fss.
        /// </summary>
        public void KillProcessAndChildren(int pid)
        {
            // pid 0 ends the recursion without querying or killing anything.
            if (pid == 0)
            {
                return;
            }
            ManagementObjectSearcher searcher = new ManagementObjectSearcher
                    ("Select * From Win32_Process Where ParentProcessID=" + pid);
            ManagementObjectCollection moc = searcher.Get();
            foreach (ManagementObject mo in moc)
            {
                KillProcessAndChildren(Convert.ToInt32(mo["ProcessID"]));
            }
            // GetProcessById throws ArgumentException when no process has that id, so a process
            // that ended between the query and here is skipped.
            try
            {
                Process proc = Process.GetProcessById(pid);
                proc.Kill();
            }
            catch (ArgumentException)
            {
                // Process already exited.
            }
        }
        /// <summary>
        /// Start info and handles of the two helper processes; only the first instance fills them,
        /// so in later instances they stay null.
        /// </summary>
        private ProcessStartInfo _vcdssProcessInfo;
        private Process _vcdssProcess; 
        private ProcessStartInfo _fssProcessInfo;
        private Process _fssProcess;

        /// <summary>
        /// Reads server and proxy settings for every instance, but only the first instance ends old
        /// helper processes and prepares the new start info.
        /// </summary>
        public FSA_SearchDefinition(RenviLorSettingsPanelPlugin settingsPanelPlugin, SearchScope searchScope) : base(searchScope)
        {
            // Only the first of the instances open at a time runs the services; a later one leaves
            // them alone and its filter is disabled. Close counts the instance out again.
            InstanceCount++;

            // Subscribed before the early return, so every instance follows criteria changes;
            // Close unsubscribes.
            SearchCriteria.Changed += OnSearchCriteriaChanged;
            settingsPanelPlugin.Init();
            _serverString = settingsPanelPlugin.FSSServerAddress;
            _serverPort = settingsPanelPlugin.FSSPort;
            _proxyString = settingsPanelPlugin.RTSPProxy;
            _proxyPort = settingsPanelPlugin.RTSPProxyPort;

            if (InstanceCount > 1)
            {
                return;
            }

            // kill processes if they seem to exist
            foreach (Process fssProc in Process.GetProcessesByName("fss"))
            {
                KillProcessAndChildren(fssProc.Id);
            }

            // Any fss or vcdssms process already running, with its children, is ended before new
            // ones are prepared.
            foreach (Process vcdssProc in Process.GetProcessesByName("vcdssms"))
            {
                KillProcessAndChildren(vcdssProc.Id);
            }
         
            _vcdssProcessInfo = new ProcessStartInfo();
            _fssProcessInfo = new ProcessStartInfo();

            // Both executables are expected in the _Ixdalin_FSS_Bin folder next to this assembly.
            _vcdssProcessInfo.FileName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\_Ixdalin_FSS_Bin\vcdssms.exe";
            _fssProcessInfo.FileName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\_Ixdalin_FSS_Bin\fss.exe";

            // Becomes true only when the signature comparison below succeeds; any exception leaves
            // it false.
            bool ok = false;
            // UseShellExecute must be false for RedirectStandardInput; vcdssms later receives its
            // commands through standard input.
            _vcdssProcessInfo.UseShellExecute = false;
            _vcdssProcessInfo.RedirectStandardInput = true;
            if (_vcdssProcess != null)
            {
                _vcdssProcess.Exited += OnProcessExited;
            }

            _fssProcessInfo.UseShellExecute = false;
            _fssProcessInfo.RedirectStandardInput = true;

            if (_fssProcess != null)
            {
                _fssProcess.Exited += OnProcessExited;
            }

            _vcdssProcessInfo.CreateNoWindow = true;
            _fssProcessInfo.CreateNoWindow = true;

            var mycode = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string FilenameProgVcd = mycode + @"\_Ixdalin_FSS_Bin\vcdssms.exe";
            string FilenameProgFss= mycode + @"\_Ixdalin_FSS_Bin\fss.exe";
            string FilenameDll = mycode + @"\RenviLor.dll";
            X509Certificate cert;
            X509Certificate cert1;
            X509Certificate cert2;

            try
            {
                // CreateFromSignedFile reads the Authenticode signer certificate and throws when a
                // file is missing or unsigned, which lands in the catch.
                cert = X509Certificate.CreateFromSignedFile(FilenameDll);
                cert1 = X509Certificate.CreateFromSignedFile(FilenameProgVcd);
                cert2 = X509Certificate.CreateFromSignedFile(FilenameProgFss);
                
                // All three files must have the same Subject and the same Issuer; a mismatch in
                // either field on either executable leaves ok false.
                if (cert.Subject == cert2.Subject && cert.Issuer == cert2.Issuer && cert.Subject == cert1.Subject && cert.Issuer == cert1.Issuer)
                {
                    ok = true;
                }
            }
            catch (Exception)
            { 
               ok = false;
            }

            if (!ok)
            {
                System.Windows.Forms.MessageBox.Show("Untrusted service detected. Your installation seems to be tampered.", "Signature error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // "void" is the marker StartSearchProcesses checks, so neither process is started
                // and Search later reports that the backend did not start.
                _vcdssProcessInfo.FileName = "void";
                _fssProcessInfo.FileName = "void";
            }
        }

        /// <summary>
        /// Writes an error log entry naming the process that raised Exited, or "Unknown" when the
        /// sender is not a Process.
        /// </summary>
        private void OnProcessExited(object sender, EventArgs e)
        {
            Process SenderProcess = sender as Process;
            string processName = "Unknown";
            if (SenderProcess != null)
            {
                processName = SenderProcess.ProcessName;
            }

            TorviRix.Loging.SendLog(true, "Process " + processName + " quit unexpectedly.", ref FSA_PluginDefinition.LogFile, "SearchDefinition");
        }

        /// <summary>
        /// The first instance starts the processes and the fss client. A later instance returns
        /// early when no IVA filter value exists, and only otherwise runs base.Init.
        /// </summary>
        public override void Init()
        {
            // Tested here rather than in the constructor, so the value is the count at Init time.
            if (InstanceCount == 1)
            {
                // A fresh GUID is made before StartSearchProcesses, which puts it in the vcdssms
                // arguments and the password encryption.
                _myCurrentGuid = Guid.NewGuid();
                StartSearchProcesses();

                // The client always connects to localhost on the configured FSS port; the proxy is
                // passed as host:port.
                _fssClientWrapper = new FSSClientWrapper("localhost:" + _serverPort, _proxyString + ":" + _proxyPort, false);
                _fssClientWrapper.RaiseError += OnFSSError;
            }
            else if ((SearchCriteria.GetFilterValues(IVASearchFilter).FirstOrDefault() as FilterValue_IVA) == null)
            {
                return;
            }

            base.Init();

        }

        /// <summary>
        /// Starts fss and then vcdssms with the credentials of the first scope item's server. With
        /// an empty scope nothing starts, and any exception leaves both handles null.
        /// </summary>
        private void StartSearchProcesses()
        {
            try
            {
                // Set by the constructor after a failed signature comparison.
                if (_vcdssProcessInfo.FileName == "void" || _fssProcessInfo.FileName == "void")
                {
                    return;
                }

                if (SearchScope.Items.Any())
                {
                    var item = SearchScope.Items.First();
                    // Login settings come from the server of the first item only; all items are
                    // assumed to share them.
                    LoginSettings ls = item.FQID.ServerId.UserContext.LoginSettings.FirstOrDefault();

                    // fss gets only the -f flag.
                    _fssProcessInfo.Arguments = "-f ";
                    // fss is started before vcdssms. When vcdssms fails to start, the catch
                    // stops fss again.
                    _fssProcess = Process.Start(_fssProcessInfo);
                     
                    _vcdssProcessInfo.Arguments = "-f ";

                    // This condition throws a NullReferenceException when the scope item has no
                    // login settings. The catch below then stops fss and discards both handles.
                    if (ls.NetworkCredential.Password != "")
                    {
                        // Basic users get -b and their UserName. Others get FullyQualifiedUserName
                        // when not empty, else the credential's UserName. Names are Base64 encoded
                        // UTF-8, for example "abc" becomes "YWJj", so each value stays one
                        // argument token.
                        if (ls.IsBasicUser)
                        {
                            _vcdssProcessInfo.Arguments += " -b ";
                            _vcdssProcessInfo.Arguments += " -u " + Convert.ToBase64String(Encoding.UTF8.GetBytes(ls.UserName));
                        }
                        else if (ls.FullyQualifiedUserName.Length > 0)
                        {
                            _vcdssProcessInfo.Arguments += " -u " + Convert.ToBase64String(Encoding.UTF8.GetBytes(ls.FullyQualifiedUserName));
                        }
                        else
                        {
                            _vcdssProcessInfo.Arguments += " -u " +
                                                           Convert.ToBase64String(
                                                               Encoding.UTF8.GetBytes(ls.NetworkCredential.UserName));
                        }

                        if (ls.NetworkCredential.Password.Length > 0)
                        {
                            // The password is encrypted with AES, the helper built from the bytes
                            // of _myCurrentGuid and of RenviLorSettingsKind, and the ciphertext is
                            // Base64 encoded for -p.
                            var cryptoHelperSource = new CryptoHelper(CryptoHelper.CreateSymmetricAlgorithmConfigurationXml(
                                                     EncryptionAlgorithm.AesManaged,
                                                     _myCurrentGuid.ToByteArray(),
                                                     FSA_PluginDefinition.RenviLorSettingsKind.ToByteArray(),
                                                     CompressionType.None));

                            _vcdssProcessInfo.Arguments += " -p " + Convert.ToBase64String(cryptoHelperSource.EncryptStringData(ls.NetworkCredential.Password));
                        }
                    }

                    // The server URI (-l) and the session GUID (-x) are always passed, also when
                    // the password is empty and no -u or -p was added.
                    _vcdssProcessInfo.Arguments += " -l " + Convert.ToBase64String(Encoding.UTF8.GetBytes(ls.Uri.OriginalString));
                    _vcdssProcessInfo.Arguments += " -x " + _myCurrentGuid.ToString();

                    _vcdssProcess = Process.Start(_vcdssProcessInfo);
                }
            }
            catch
            {
                // A vcdssms handle exists here only if the failure came after it started; it is
                // disposed but not killed.
                if (_vcdssProcess != null)
                {
                    _vcdssProcess.Dispose();
                    _vcdssProcess = null;
                }

                // fss is killed if still running, so a partial start leaves no helper process
                // behind.
                if (_fssProcess != null)
                {
                    if (!(_fssProcess.HasExited))
                    {
                        _fssProcess.Kill();
                    }
                    _fssProcess.Dispose();
                    _fssProcess = null;
                }
            }
        }

        #region SearchStuff

        /// <summary>
        /// Handler for the filter's CancelSearchRequest; passes the transaction ID, so the ongoing
        /// flag stays set unless tID is 0.
        /// </summary>
        private void OnSearchCancellation(ulong tID)
        {
            CancelCurrentSearch(tID);
        }

        /// <summary>
        /// Each change cancels a running search where needed and resyncs the camera list and the
        /// inline filter text.
        /// </summary>
        private void OnSearchCriteriaChanged(object sender, SearchCriteriaChangedEventArgs e)
        {
            switch (e.ChangeType)
            {
                // Removing the IVA filter empties its state; removing another filter only adds
                // cameras new in the scope (keeping existing ones) and refreshes the text.
                case SearchCriteriaChangeType.FilterRemoved:
                    {
                        CancelCurrentSearch();
                        if (e.SearchFilter.GetType() == typeof(FSA_SearchFilter_IVA))
                        {
                            ClearFilter();
                        }
                        else
                        {
                            UpdateListOfActiveCameras(true);
                            UpdateInlineFilter();
                        }
                    }
                    break;

                // Only updates to the rule or IVA filter cancel the search and resync cameras;
                // other filter types are ignored.
                case SearchCriteriaChangeType.FilterUpdated:
                    {
                        if (e.SearchFilter.GetType() == typeof(FSA_SearchFilter_Rule) || e.SearchFilter.GetType() == typeof(FSA_SearchFilter_IVA))
                        {
                            CancelCurrentSearch();
                            UpdateListOfActiveCameras();
                        }
                    }
                    break;

                // A scope change resyncs with removal, so cameras no longer in scope are dropped
                // from the filter.
                case SearchCriteriaChangeType.ScopeChanged:
                    {
                        CancelCurrentSearch();
                        UpdateListOfActiveCameras();
                        // The inline control reads and resets this flag when the filter updates.
                        if (SearchCriteria.GetFilterValues(IVASearchFilter).FirstOrDefault() is FilterValue_IVA scopeFilter)
                            scopeFilter.ScopeChanged = true;
                        UpdateInlineFilter();
                    }
                    break;

                // A new IVA filter is disabled in every instance but the first, as only the first
                // runs the services; its camera list is then filled without removals.
                case SearchCriteriaChangeType.FilterAdded:
                    {
                        if (e.SearchFilter.GetType() == typeof(FSA_SearchFilter_IVA))
                        {
                            var ivaFilter = (FilterValue_IVA)SearchCriteria.GetFilterValues(IVASearchFilter).FirstOrDefault();
                            if (ivaFilter != null)
                            {
                                if (InstanceCount > 1)
                                {
                                    // modify it
                                    ivaFilter.IsDisabled = true;
                                }
                            }

                            UpdateListOfActiveCameras(true);
                        }
                        else
                        {
                            UpdateInlineFilter();
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Counts the cameras whose IVA handler is in the search queue and shows it on the filter.
        /// One gives "1 Camera selected", three give "3 Cameras selected", and zero leaves the text
        /// as it was.
        /// </summary>
        private void UpdateInlineFilter()
        {
            var ivaFilter = (FilterValue_IVA)SearchCriteria.GetFilterValues(IVASearchFilter).FirstOrDefault();
            if (ivaFilter != null)
            {
                int numberSelectedCams = 0;
                foreach (var tuple in ivaFilter.AvailableCameras.Values)
                {
                    if (tuple.IvaSearch.InSearchQueue)
                    {
                        numberSelectedCams++;
                    }
                }

                string plural = "";
                if (numberSelectedCams != 1)
                    plural = "s";

                if (numberSelectedCams > 0)
                    ivaFilter.UpdateFilter(numberSelectedCams + " Camera" + plural + " selected");
            }
        }

        /// <summary>
        /// Resets the IVA filter value: empties its camera list, drops config and status container,
        /// and detaches the cancellation handler. Exceptions are swallowed, so a partial clear is
        /// possible.
        /// </summary>
        private void ClearFilter()
        {
            try
            {
                var ivaFilter = (FilterValue_IVA)SearchCriteria.GetFilterValues(IVASearchFilter).FirstOrDefault();
                if (ivaFilter == null)
                {
                    return;
                }

                ivaFilter.AvailableCameras.Clear();
                ivaFilter.SingleConfig = null;
                ivaFilter.StatusContainer = null;
                ivaFilter.CancelSearchRequest -= OnSearchCancellation;

            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Syncs ivaFilter.AvailableCameras with the search scope. Scope items not yet listed are
        /// added, and unless forceKeepCameras is set, listed cameras absent from the scope are
        /// removed. Exceptions are swallowed.
        /// </summary>
        private void UpdateListOfActiveCameras(bool forceKeepCameras = false)
        {
            try
            {
                var ivaFilter = (FilterValue_IVA)SearchCriteria.GetFilterValues(IVASearchFilter).FirstOrDefault();
                if (ivaFilter == null)
                {
                    return;
                }
                // Refers to the filter's own dictionary, so additions and removals change the
                // filter value directly.
                Dictionary<Item, SearchTupleContainer> cameras = ivaFilter.AvailableCameras;

                var camListFromScope = SearchScope.Items as List<Item>;

                // foreach scope-camera: check if exist in cameras
                foreach (Item item in camListFromScope)
                {
                    // Cameras are matched by their FQID string, not by reference.
                    bool isNew = true;
                    foreach (Item camera in cameras.Keys)
                    {
                        if (camera.FQID.ToString() == item.FQID.ToString())
                        {
                            isNew = false;
                            break;
                        }
                    }

                    // if new -> add with default value d#0
                    if (isNew)
                    {
                        TorviRix.Loging.SendLog(false, "Checking Associated Prop for GUID  A831B969-6940-4488-B10C-D12026B44CF8 on " + item, ref FSA_PluginDefinition.LogFile, "SearchDefinition");
                        // The EnableFS associated property decides whether the camera is marked as
                        // having metadata; a missing key or a value that does not parse as a
                        // boolean leaves it false.
                        AssociatedProperties associatedProperties = VideoOS.Platform.Configuration.Instance.GetAssociatedProperties(item,SolreNia.IxdalinCommons.AdminTabPluginTabPlugin);

                        bool isEnabled = false;
                        bool isFound = false;
                        string associatedMetadataItem = "";
                        if (associatedProperties.Properties.ContainsKey("EnableFS"))
                        {
                            TorviRix.Loging.SendLog(false, "  - has EnableFS Key", ref FSA_PluginDefinition.LogFile, "SearchDefinition");
                            if (Boolean.TryParse(associatedProperties.Properties["EnableFS"], out isEnabled))
                            {
                                if (isEnabled)
                                {
                                    TorviRix.Loging.SendLog(false, "  - has EnableFS Key is enabled", ref FSA_PluginDefinition.LogFile, "SearchDefinition");
                                    // No break here, so with several related metadata items the
                                    // last one found is stored.
                                    foreach (Item relatedItem in item.GetRelated())
                                    {
                                        if (relatedItem.FQID.Kind == Kind.Metadata)
                                        {
                                            TorviRix.Loging.SendLog(false, "  - has EnableFS Key is enabled and has Metadata", ref FSA_PluginDefinition.LogFile, "SearchDefinition");
                                            isFound = true;
                                            associatedMetadataItem = relatedItem.Serialize();
                                        }
                                    }

                                    if (isFound == false)
                                    {
                                        TorviRix.Loging.SendLog(false, "  - has EnableFS Key is enabled --------- no METADATA", ref FSA_PluginDefinition.LogFile, "SearchDefinition");
                                    }
                                }
                                else
                                {
                                    TorviRix.Loging.SendLog(false, "  - has EnableFS Key is DISABLED", ref FSA_PluginDefinition.LogFile, "SearchDefinition");
                                }
                            } 
                        }
                        else
                        {
                            TorviRix.Loging.SendLog(false, "  - has EnableFS Key FALSE", ref FSA_PluginDefinition.LogFile, "SearchDefinition");
                        }

                        // New entries get handlers with default cancellation tokens, the metadata
                        // flag and the serialized metadata item, empty when none was found.
                        cameras.Add(item, new SearchTupleContainer(new SearchHandlerConfig(new CancellationToken()), new SearchHandlerIVA(new CancellationToken()), isFound, associatedMetadataItem));
                    }
                }

                // if forceKeepCameras true -> return
                if (forceKeepCameras)
                    return;

                // foreach camera: check if exist in scope,
                var deleteList = new List<Item>();
                // Removals are collected first, because removing from the dictionary while
                // enumerating its keys would throw.
                foreach (Item camera in cameras.Keys)
                {
                    bool contained = false;
                    foreach (Item item in camListFromScope)
                    {
                        if (item.FQID.ToString() == camera.FQID.ToString())
                        {
                            contained = true;
                            break;
                        }
                    }

                    // if not go to delete list
                    if (!contained)
                        deleteList.Add(camera);
                }

                // remove all items from delete list
                foreach (Item delCam in deleteList)
                {
                    cameras.Remove(delCam);
                }

                deleteList.Clear();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Cancels through the fss client only while a search is flagged ongoing. tID 0 also clears
        /// the flag and so ends the wait in ExecuteSearch; a nonzero tID leaves it set, so that
        /// wait ends on finished notifications or the timeout.
        /// </summary>
        private void CancelCurrentSearch(UInt64 tID = 0)
        {
            if (_searchIsOngoing)
            {
                _fssClientWrapper.CancelSearch(tID);
                if (tID == 0)
                    _searchIsOngoing = false;
            }
        }

        /// <summary>
        /// Marks the camera of the transaction as done at SearchScope.To with progress 1;
        /// notifications with unknown transaction IDs are ignored.
        /// </summary>
        private void OnSearchHandlerFinishedNotification(FSS.SearchFinishedNotification obj)
        {
            var ivaFilter = (FilterValue_IVA)SearchCriteria.GetFilterValues(IVASearchFilter).FirstOrDefault();

            Item camInQuestion = null;
            lock (_selectedCameras)
            {
                foreach (var kvp in _selectedCameras)
                {
                    if (kvp.Value.transactionID == obj.transactionID)
                    {
                        camInQuestion = kvp.Key;
                        break;
                    }
                }
            }

            if (camInQuestion == null)
            {
                return;
            }

            TorviRix.Loging.SendLog(false, this._activeSessionId.ToString() + " - Finished: " + camInQuestion.Name, ref FSA_PluginDefinition.LogFile, "SearchDefinition");

            // When the count reaches the number of selected cameras, the search is over; for three
            // cameras the third finished notification clears the flag.
            NofFinishedCams++;
            ivaFilter.StatusContainer.SetCameraStatus(obj.transactionID, 1, SearchScope.To, camInQuestion.Name);

            if (NofFinishedCams == _selectedCameras.Count)
            {
                _searchIsOngoing = false;
            }
        }

        /// <summary>
        /// Builds a deterministic ID: the MD5 hash of "title:objectId:trigger:end" (times in
        /// sortable "s" format) is exactly 16 bytes, which fits a Guid. The same result reported
        /// twice therefore gets the same ID.
        /// </summary>
        private Guid MakeId(string title, Item item, DateTime triggerTime, DateTime endTime)
        {
            string key = string.Format("{0}:{1}:{2:s}:{3:s}", title, item.FQID.ObjectId, triggerTime, endTime);
            var md5 = new MD5CryptoServiceProvider();
            byte[] keyBytes = Encoding.Default.GetBytes(key);
            return new Guid(md5.ComputeHash(keyBytes));
        }

        /// <summary>
        /// Turns the IVA results of one transaction into IxdalinFSAResultData and fires them as one
        /// batch.
        /// </summary>
        private void OnSearchHandlerResultNotification(FSS.SearchResultNotification obj)
        {
            // Refreshes the timeout reference even when every result is later dropped.
            UpdateTime = DateTime.Now;
            List<SearchResultData> dataList = new List<SearchResultData>();

            Item camInQuestion = null;
            Dictionary<byte, SearchHandlerIVA.ConfigContainer> RulesetIn = null;
            lock (_selectedCameras)
            {
                foreach (var kvp in _selectedCameras)
                {
                    if (kvp.Value.transactionID == obj.transactionID)
                    {
                        camInQuestion = kvp.Key;
                        RulesetIn = kvp.Value.Ruleset;
                        break;
                    }
                }
            }

            if (camInQuestion == null)
            {
                return;
            }

            foreach (FSS.IResult result in obj.results)
            {

                // Every result is treated as an IVAResult.
                var res = (FSS.IVAResult)result;

                // Converted to UTC before being compared with SearchScope.From and To.
                DateTime start = res.startTime.ToUniversalTime();
                DateTime end = res.endTime.ToUniversalTime();

                // ruleId is 1-based and the Ruleset keys are 0-based, so ruleId 3 looks up key 2.
                // Convert.ToByte throws OverflowException for ruleId 0 or above 256.
                byte i = Convert.ToByte(res.ruleId - 1);
                string strTypeName = "unknown";

                // A rule number with no entry in the handler's ruleset is labeled "unknown".
                if (RulesetIn.ContainsKey(i))
                    strTypeName = RulesetIn[i].TypeName;

                // For ruleId 3, name "Zone" and type "Line" the title is "#3 - Zone | Line".
                string title = "#" + res.ruleId + " - " + res.ruleName + " | " +strTypeName;

                TorviRix.Loging.SendLog(false, this._activeSessionId.ToString() + " - Result Notification: " + obj.transactionID + ": " + title + " StartTime: " + res.startTime, ref FSA_PluginDefinition.LogFile, "SearchDefinition");

                // Results that start before or end after the search scope are logged and skipped,
                // not clipped.
                if (start < SearchScope.From)
                {
                    TorviRix.Loging.SendLog(false, this._activeSessionId.ToString() + "  ## StartTime " + start + " out of Range: " + SearchScope.From, ref FSA_PluginDefinition.LogFile, "SearchDefinition");
                    continue;
                }
                if (end > SearchScope.To)
                {
                    TorviRix.Loging.SendLog(false, this._activeSessionId.ToString() + "  ## StopTime " + end + " out of Range: " + SearchScope.To, ref FSA_PluginDefinition.LogFile, "SearchDefinition");
                    continue;
                }

                // The played span is padded by two seconds on each side, so an event from 10:00:05
                // to 10:00:08 plays from 10:00:03 to 10:00:10; TriggerTime stays at the unpadded
                // start.
                IxdalinFSAResultData ixdalinFsaResultData = new IxdalinFSAResultData(MakeId(title, camInQuestion, start, end))
                {
                    Title = title,
                    Item = camInQuestion,
                    BeginTime = start.AddSeconds(-2),
                    EndTime = end.AddSeconds(2),
                    TriggerTime = start,
                    RNumber = res.ruleId,
                    RType = strTypeName,
                };

                dataList.Add(ixdalinFsaResultData);
            }

            // No event is fired when all results were out of range.
            if (dataList.Any())
            {
                FireSearchResultsReadyEvent(this._activeSessionId, dataList);
            }
        }

        /// <summary>
        /// Forwards progress and position of a transaction to the filter's status container. It
        /// returns early when no cameras are selected or no IVA filter exists.
        /// </summary>
        private void OnSearchHandlerStatusNotification(FSS.SearchStatusNotification obj)
        {
            UpdateTime = DateTime.Now;

            // Also keeps the timeout reference fresh, as UpdateTime is set before this check.
            if (_selectedCameras.Count == 0)
            {
                return;
            }

            var ivaFilter = (FilterValue_IVA)SearchCriteria.GetFilterValues(IVASearchFilter).FirstOrDefault();
            if (ivaFilter == null)
            {
                return;
            }
            // find camera
            Item camInQuestion = null;
            lock (_selectedCameras)
            {
                foreach (var kvp in _selectedCameras)
                {
                    if (kvp.Value.transactionID == obj.transactionID)
                    {
                        camInQuestion = kvp.Key;
                        break;
                    }
                }
            }

            TorviRix.Loging.SendLog(false, this._activeSessionId.ToString() + " - Updating status: " + obj.transactionID + ": time: " + obj.position + " progress: " + obj.progress, ref FSA_PluginDefinition.LogFile, "SearchDefinition");

            // The status update is locked on the filter value; a transaction not found in
            // _selectedCameras is only logged.
            lock (ivaFilter)
            {
                if (camInQuestion != null && camInQuestion.Name!= null)
                    ivaFilter.StatusContainer.SetCameraStatus(obj.transactionID, obj.progress, obj.position, camInQuestion.Name);
            }
        }

        /// <summary>
        /// Reports message as a search error of the active session, logs it as an error, and
        /// cancels any search still flagged ongoing.
        /// </summary>
        private void OnFSSError(string message, string prefix)
        {
            FireErrorOccurredEvent(_activeSessionId, new CustomSearchError(prefix + " " + message));
            TorviRix.Loging.SendLog(true, prefix + " " + message, ref FSA_PluginDefinition.LogFile, "SearchDefinition");
            CancelCurrentSearch();
        }

        // Sync-Search method
        protected override void Search(Guid sessionId, DateTime from, DateTime to, IEnumerable<Item> items, CancellationToken cancellationToken)
        {
            // Non-first instances have no client and return without any result or error.
            if (_fssClientWrapper == null)
            {
                return;
            }

            var ivaFilter = (FilterValue_IVA)SearchCriteria.GetFilterValues(IVASearchFilter).FirstOrDefault();

            if (ivaFilter == null)
            {
                FireErrorOccurredEvent(sessionId, new CustomSearchError("VCD Filter and Rule Filter need to be available."));
                return;
            }

            // Set before the process checks; a failed restart below sets it back to false.
            ivaFilter.ServicesRunning = true;

            // Both handles are null when the processes never started, for example after a failed
            // signature comparison or an empty scope at Init.
            if (_vcdssProcess == null && _fssProcess == null)
            {
                FireErrorOccurredEvent(sessionId, new CustomSearchError("Search backend not properly started."));
                return;
            }

            // One restart is tried if either service has died; the other is stopped first, so it is
            // not left running. A second failure, or a restart that failed to start, aborts the search.
            if (_vcdssProcess.HasExited || _fssProcess.HasExited)
            {
                if (!(_vcdssProcess.HasExited))
                {
                    _vcdssProcess.Kill();
                }
                if (!(_fssProcess.HasExited))
                {
                    _fssProcess.Kill();
                }
                StartSearchProcesses();
            }

            if (_vcdssProcess == null || _fssProcess == null || _vcdssProcess.HasExited || _fssProcess.HasExited)
            {
                FireErrorOccurredEvent(sessionId, new CustomSearchError("Search backend not properly started."));
                ivaFilter.ServicesRunning = false;
                return;
            }

            // A search for a different session cancels the previous one first; Guid.Empty means
            // none has run yet.
            if (_activeSessionId != sessionId && _activeSessionId != Guid.Empty)
            {
                CancelCurrentSearch();
            }

            _activeSessionId = sessionId;

            // Only cameras in the search queue with a usable VCD time range are selected for this
            // run.
            _selectedCameras.Clear();
            string errorInfo = "";
            foreach (Item item in ivaFilter.AvailableCameras.Keys)
            {
                if (ivaFilter.AvailableCameras[item].IvaSearch.InSearchQueue)
                {
       
                    DateTime beginTime;
                    DateTime endTime;
                    // GetMetadataConfig narrows the scope to the camera's available data; MinValue
                    // or MaxValue, or a begin not before the end, means no data.
                    FSA_SearchFilter_IVA.GetMetadataConfig(item, SearchScope.From, SearchScope.To, out beginTime, out endTime, false);
                    TorviRix.Loging.SendLog(false, "- "+item.Name+": Search scope: " + SearchScope.From + " - " + SearchScope.To + " VCD TimeRange: " + beginTime + " - " + endTime, ref FSA_PluginDefinition.LogFile, "SearchDefinition");
                    if (beginTime != DateTime.MinValue && endTime != DateTime.MaxValue && beginTime < endTime)
                    {
                        _selectedCameras.Add(item, ivaFilter.AvailableCameras[item].IvaSearch); // add camera
                        ivaFilter.AvailableCameras[item].IvaSearch.StartTime = beginTime;
                        ivaFilter.AvailableCameras[item].IvaSearch.StopTime = endTime;
                    }
                    else
                    {
                        // Cameras without data are collected as "Name; " entries and reported
                        // together in one information error.
                        errorInfo += item.Name + "; ";
                    }                    
                }
            }

            if (errorInfo != "")
            {
                OnFSSError(errorInfo, "Information: No VCD data available for: ");
            }

            // Nothing to search; the filter gets no stop request in this case.
            if (_selectedCameras.Count == 0)
            {
                return;
            }

            ivaFilter.StatusContainer.ClearCameraStatus();

            NofFinishedCams = 0; // new evaluation

            // Removing before adding keeps exactly one subscription across repeated searches.
            ivaFilter.CancelSearchRequest -= OnSearchCancellation;
            ivaFilter.CancelSearchRequest += OnSearchCancellation;

            // The search runs only when the filter's Value is true; it is reset to false at once.
            if (ivaFilter.Value)
            {
                ivaFilter.Value = false;
                // Load new VCD file
                _vcdssProcess.StandardInput.WriteLine(this._myCurrentGuid.ToString() + ":" + this._activeSessionId.ToString());

                try
                {
                    if (_fssClientWrapper == null)
                    {
                        FireErrorOccurredEvent(this._activeSessionId, new ServerNotAvailableSearchError("FSS on localhost"));
                        return;
                    }

                    _searchIsOngoing = true;

                    // For each selected camera: resubscribe its notifications, check its config,
                    // find its metadata item and start an asynchronous search. The first failure
                    // reports an error and stops the loop.
                    foreach (KeyValuePair<Item, SearchHandlerIVA> kvp in _selectedCameras)
                    {

                        // remove eventHandlers
                        kvp.Value.SearchHandlerStatusNotification -= OnSearchHandlerStatusNotification;
                        kvp.Value.SearchHandlerResultNotification -= OnSearchHandlerResultNotification;
                        kvp.Value.SearchHandlerFinishedNotification -= OnSearchHandlerFinishedNotification;

                        // add eventHandlers
                        kvp.Value.SearchHandlerStatusNotification += OnSearchHandlerStatusNotification;
                        kvp.Value.SearchHandlerResultNotification += OnSearchHandlerResultNotification;
                        kvp.Value.SearchHandlerFinishedNotification += OnSearchHandlerFinishedNotification;


                        // A config shorter than 30 bytes is rejected; _searchIsOngoing is reset so
                        // ExecuteSearch returns without waiting.
                        if (kvp.Value.SearchConfig.Length < 30)
                        {
                            TorviRix.Loging.SendLog(true, "Search Config seems to be too small on Device: "+kvp.Key + " Config: " + Convert.ToBase64String(kvp.Value.SearchConfig), ref FSA_PluginDefinition.LogFile, "SearchDefinition");
                            FireErrorOccurredEvent(this._activeSessionId, new InvalidFilterSearchError("VCD Search Configurtation","Configuration Length"));
                            _searchIsOngoing = false;
                            break;
                        }

                        const string ip = "127.0.0.1";

                        Item metadataItem = kvp.Key;
                        Item metadataItemRes = null;
                        // When related items are unknown they are queried and the first metadata
                        // item is used; otherwise the item serialized when the camera was listed
                        // is deserialized.
                        if (metadataItem.HasRelated == HasRelated.Unknown)
                        {

                            // find Metadata
                            foreach (var item in metadataItem.GetRelated())
                            {
                                if (item.FQID.Kind == Kind.Metadata)
                                {
                                    metadataItemRes = item;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            if (ivaFilter.AvailableCameras[metadataItem].MetaItem != "")
                                metadataItemRes = Item.Deserialize(ivaFilter.AvailableCameras[metadataItem].MetaItem);
                        }

                        bool resultSearch = false;
                        string err = "";

                        // Without a metadata item resultSearch stays false with no message, so the
                        // error comes from the client's ErrorMessage or is "Unspecific".
                        if (metadataItemRes != null)
                        {
                            var bytes = Encoding.UTF8.GetBytes(metadataItemRes.Serialize());

                            // Previous results and status notifications of the handler are
                            // discarded before a new search.
                            kvp.Value.ActualSearchResult.Clear();
                            kvp.Value.ActualStatusNotifications.Clear();
                            if (kvp.Value.StartTime!= DateTime.MinValue&& kvp.Value.StopTime != DateTime.MaxValue&& kvp.Value.StartTime< kvp.Value.StopTime)
                            {
               
                                TorviRix.Loging.SendLog(false, this._activeSessionId.ToString() + ": Starting search: " + metadataItemRes + " Start: " + kvp.Value.StartTime + " Stop: " + kvp.Value.StopTime, ref FSA_PluginDefinition.LogFile, "SearchDefinition");
                                // The serialized metadata item is passed Base64 encoded, with the
                                // active session ID and the handler for the notifications.
                                resultSearch = _fssClientWrapper.SearchAsync(ip, "msdb://", 0, "user", "pw", this._activeSessionId.ToString(), "uri", Convert.ToBase64String(bytes), kvp.Value.StartTime, kvp.Value.StopTime, kvp.Value, kvp.Value.SearchConfig);
                            }
                            else
                            {
                                err = "No VCD data available in the given search scope.";
                            }

                        }

                        // The failed camera is shown as finished at the scope end. OnFSSError also
                        // cancels searches already started for earlier cameras.
                        if (!resultSearch)
                        {
                            ivaFilter.StatusContainer.SetCameraStatus(0, 1, SearchScope.To, kvp.Key.Name);
                            if (err != "")
                            {
                                OnFSSError(err, "Error: ");
                                break;
                            }
                            if (_fssClientWrapper.ErrorMessage == "")
                            {
                                OnFSSError("Unspecific", "Error: ");
                                break;
                            }
                            OnFSSError(_fssClientWrapper.ErrorMessage, "Error: ");
                            break;
                        }
                        // A started camera is shown at progress 0 from the scope start; the 200 ms
                        // pause spaces out the starts.
                        ivaFilter.StatusContainer.SetCameraStatus(0, 0, SearchScope.From, kvp.Key.Name);
                        System.Threading.Thread.Sleep(200);
                    }

                    // Resets the timeout reference so the ten seconds count from the end of the
                    // start loop.
                    UpdateTime = DateTime.Now;
                    ExecuteSearch(ivaFilter, null);
                }
                catch (AggregateException ae)
                {
                    // Messages of the inner exception chain are joined with newlines into one
                    // error.
                    string err = "";
                    Exception e = ae.InnerException;
                    while (e != null)
                    {
                        Console.Error.WriteLine(e.Message);
                        err += e.Message + "\n";
                        e = e.InnerException;
                    }
                    FireErrorOccurredEvent(this._activeSessionId, new CustomSearchError("Search process: " + err));
                }

                // Reached after the wait or an AggregateException, but not after the early return
                // inside the try.
                ivaFilter.FireStopRequest();
            }
        }

        /// <summary>
        /// Blocks the synchronous Search until _searchIsOngoing is cleared, polling every 200 ms,
        /// then refines the rule filter if one was given.
        /// </summary>
        private void ExecuteSearch(FilterValue_IVA ivaFilter, FilterValue_Rule selectionFilter)
        {
            selectionFilter?.ClearRuleFilter();

            int cnt = 0;
            // the larger the delay time the smaller the CPU load but the more the result list can be ordered
            while (_searchIsOngoing)
            {
                Thread.Sleep(200);

                // With TIMEOUTVALUE 10, a search with no notification for more than ten seconds is
                // cancelled, which clears the flag and ends the loop.
                if (DateTime.Now.AddSeconds(-TIMEOUTVALUE) > UpdateTime)
                {
                    // cancel search
                    CancelCurrentSearch();
                    TorviRix.Loging.SendLog(true, this._activeSessionId.ToString() + " - Search Timeout.", ref FSA_PluginDefinition.LogFile, "SearchDefinition");
                }

                cnt++;

                // On the 35th poll, about seven seconds in, vcdssms gets one extra line of the
                // same format, with a fresh GUID after the colon.
                if (cnt == 35)
                {
                    _vcdssProcess.StandardInput.WriteLine(this._myCurrentGuid.ToString() + ":" + Guid.NewGuid().ToString());
                }
            }

            // Sent once the wait ends, in the same format with another fresh GUID.
            _vcdssProcess.StandardInput.WriteLine(this._myCurrentGuid.ToString() + ":" + Guid.NewGuid().ToString());

            // refine filter
            if (selectionFilter?.AvailableRules?.Count > 0)
            {
                // Runs only when a rule filter with at least one available rule was passed.
                selectionFilter.FireAvailableRules();
            }
        }

        /// <summary>
        /// Cancels the search and detaches from criteria and client, then stops both helper
        /// processes, clears the start info and counts the instance out. Exceptions in the first
        /// part are swallowed so the processes are still stopped.
        /// </summary>
        public override void Close()
        {
            try
            {
                CancelCurrentSearch();
                Thread.Sleep(100); // wait until VCD Load finished otherwise
                // Failures in any step of this block skip the remaining steps of the block.
                SearchCriteria.Changed -= OnSearchCriteriaChanged;
                _fssClientWrapper.RaiseError -= OnFSSError;
                _fssClientWrapper.Destroy();
                // Clears the filter before processes are stopped.
                ClearFilter();
                _selectedCameras.Clear();
            }
            catch (Exception)
            {
            }

             if (_vcdssProcess != null)
             {
                  // vcdssms is first asked to exit through stdin, and only killed if it is still
                  // running. When it has exited already, its stdin is closed.
                  try
                  {
                      _vcdssProcess.StandardInput.WriteLine(this._myCurrentGuid.ToString() + ":" + "--EXIT--");
                  }
                  catch (IOException)
                  {
                  }
                  // The Exited handler is removed before killing, so a forced stop is not logged
                  // as an unexpected exit.
                  _vcdssProcess.Exited -= OnProcessExited;
                   if (!(_vcdssProcess.HasExited))
                   {
                       _vcdssProcess.Kill();
                   }
                  _vcdssProcess.Dispose();
                  _vcdssProcess = null;
             }

             // fss gets no exit command; it is killed if still running.
             if (_fssProcess != null)
             {
                 _fssProcess.Exited -= OnProcessExited;
                if (!(_fssProcess.HasExited))
                {
                    _fssProcess.Kill();
                }
                _fssProcess.Dispose();
                _fssProcess = null;
             }

            _vcdssProcessInfo = null;
            _fssProcessInfo = null;

            // Lets a later instance become the first again and start its own services.
            InstanceCount--;
            base.Close();
        }


        #endregion
    }
}
