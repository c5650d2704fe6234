/*
 * Lets the user choose which cameras a forensic search covers and edit the search rules for them,
 * either per camera or as one shared config. Init builds the camera list from
 * ExternalFilterValue.AvailableCameras, hosts a SearchConfigControl editor, and starts a
 * background worker that loads thumbnails and metadata ranges for each camera. Until that worker's
 * completion handler sets WorkerFinished, camera switches and check box clicks are ignored. While
 * the user switches cameras, OnCameraChanged saves the previous camera's editor config through
 * StoreConfig and loads the next one. WriteSetupToFilter copies the final selection and configs
 * back into the filter value and then disposes the editor, so later calls find it null.
 */
namespace RenviLor.SearchUserControl
{
    #region
    using TorviRix;
    using Ixdalin_FS_Components.Core;
    using RenviLor.SearchAgent;
    using RenviLor.SearchAgent.StatusContainer;
    using ipp_dotnet__vcd_decoder;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Drawing;
    using System.Windows;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using System.Windows.Threading;
    using VideoOS.Platform;
    using VideoOS.Platform.Client;
    using VideoOS.Platform.Data;
    using VideoOS.Platform.Search;
    #endregion

    public partial class FSA_VCDSearchFilterEditControl : SearchFilterEditControl
    {
        /// <summary>
        /// The hosted rule editor; created in Init and disposed and set to null by
        /// WriteSetupToFilter, which is why handlers that can run afterwards check it for null
        /// first.
        /// </summary>
        private SearchConfigControl _searchConfigControl;

        /// <summary>
        /// Only used inside OpenPlaybackSession to pull a single frame; it is closed and cleared
        /// there once the frame is fetched.
        /// </summary>
        private BitmapVideoSource _bitmapVideoSource;

        /// <summary>
        /// Hands the fetched frame from OpenPlaybackSession to OnDoWork; null means no frame could
        /// be obtained for the last camera asked for.
        /// </summary>
        private BitmapData _bitmapData;

        /// <summary>
        /// Camera whose config is currently in the editor; OnCameraChanged saves its config through
        /// StoreConfig before loading the next camera, and uses it to find the previous list entry.
        /// </summary>
        private Item _lastItem;

        /// <summary>
        /// Must be assigned before Init runs, because Init dereferences it without a null check.
        /// </summary>
        public FilterValue_IVA ExternalFilterValue { get; internal set; }
        /// <summary>
        /// Its From time picks the thumbnail frame, and From and To bound the metadata lookup done
        /// by the worker.
        /// </summary>
        public SearchScope SearchScopeExternal { get; internal set; }
        /// <summary>
        /// False from the start of OnDoWork (and by default before the worker starts) until
        /// OnRunWorkerCompleted; selection and check handlers return early while it is false.
        /// </summary>
        public bool WorkerFinished { get; private set; }

        #region Destructor 
        ~FSA_VCDSearchFilterEditControl()
        {
        }
        #endregion

        #region Private variables
        private BackgroundWorker _backgroundWorker;
        /// <summary>
        /// With 6 or more cameras selected, UpdateStatus switches from the blue OK icon to the
        /// warning icon; 1 to 5 stay blue.
        /// </summary>
        private int _maxParallelSearchesWarning = 6;
        /// <summary>
        /// Cap enforced by OnCollectionItemClick and OnCheckAll; it is also quoted in the warning
        /// tooltip.
        /// </summary>
        private int _maxParallelSearches = 10;
        #endregion


        #region Constructor
        public FSA_VCDSearchFilterEditControl(FSAFilterConfiguration forensicSearchAgentFilterConfiguration)
        {
            InitializeComponent();
            SnapToDefaultWidth = false;
        }
        #endregion
        #region Overridables
        /// <summary>
        /// Sets the initial status, builds the editor for the current theme, fills the camera list,
        /// restores the shared config if one was used, and starts the thumbnail worker. It needs
        /// ExternalFilterValue and SearchScopeExternal assigned beforehand.
        /// </summary>
        public override void Init()
        {
            ExternalFilterValue.StatusContainer.SetStatus("Ready.", "", StatusContainer.GENERAL_STATUS.OK);
            _lblVersion.Content = "1.1.11.3190 ";
            // ServiceStatus takes precedence in UpdateStatus: when it is not OK, the backend error
            // is shown and the search button stays disabled, whatever the other status is.
            if (ExternalFilterValue.ServicesRunning)
            {
                ExternalFilterValue.StatusContainer.ServiceStatus = StatusContainer.GENERAL_STATUS.OK;
            }
            else
            {
                ExternalFilterValue.StatusContainer.ServiceStatus = StatusContainer.GENERAL_STATUS.ERROR;
            }
            // The two style names are picked as a pair from the client theme and passed together
            // to the editor's constructor.
            string sPreferredPluginStyleFile = "";
            string sBackupStyleFile = "";
            if (ClientControl.Instance.Theme.ThemeType == ThemeType.Dark)
            {
                sPreferredPluginStyleFile = "vca_style_dark";
                sBackupStyleFile = "darkstyle.xml";
            }
            else
            {
                sPreferredPluginStyleFile = "vca_style_light";
                sBackupStyleFile = "lightstyle.xml";
            }
            _searchConfigControl = new SearchConfigControl(sPreferredPluginStyleFile, sBackupStyleFile);
            // Starts the editor with a one-byte config before any camera's config is loaded.
            _searchConfigControl.CreateVCAConfig(new byte[1]);
            // The editor is a Windows Forms control (it uses InvokeRequired and BeginInvoke), so
            // it is placed into the _host element rather than into the WPF tree directly.
            _host.Child = _searchConfigControl;
            _host.Visibility = System.Windows.Visibility.Visible;
            // A theme-matched default picture is shown until a camera's own thumbnail is applied.
            if (ClientControl.Instance.Theme.ThemeType == ThemeType.Dark)
            {
                _searchConfigControl.AddImageToVCA(Properties.Resources.screenDark);
            }
            else
            {
                _searchConfigControl.AddImageToVCA(Properties.Resources.screenLight);
            }
            // A new worker is created on every Init; OnRunWorkerCompleted detaches these three
            // handlers again, so each worker runs its handlers for one pass only.
            _backgroundWorker = new BackgroundWorker();
            _backgroundWorker.WorkerReportsProgress = true;
            _backgroundWorker.WorkerSupportsCancellation = true;
            _backgroundWorker.ProgressChanged += new ProgressChangedEventHandler(OnThumbnailProgress);
            _backgroundWorker.DoWork += new DoWorkEventHandler(OnDoWork);
            _backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(OnRunWorkerCompleted);
            // Stays -1, meaning no selection, if no camera is marked active; if several are
            // active, the last one in list order wins.
            int iActiveIndex = -1;
            if (ExternalFilterValue.AvailableCameras.Keys.Count > 0)
            {
                ExternalFilterValue.StatusContainer.SetStatus("Ready.", "", StatusContainer.GENERAL_STATUS.OK);
            }
            // M11 is the horizontal scale of the device transform: at 100% display scaling it is
            // 1.0, at 125% it is 1.25. If the list box has no presentation source yet, the hint is
            // shown as well.
            var pSource = PresentationSource.FromVisual(_lbCamera);
            if (pSource == null || pSource.CompositionTarget.TransformToDevice.M11 != 1.0)
            {
                // This INFO status is what UpdateStatus later shows with the warning icon and this
                // message, unless the worker replaces it with a no-metadata notice.
                ExternalFilterValue.StatusContainer.SetStatus("Recommended display scaling is 100%.", "", StatusContainer.GENERAL_STATUS.INFO);
            }
            // Each available camera gets one list row. Its check state comes from InSearchQueue,
            // so a selection written by an earlier WriteSetupToFilter reappears when the editor is
            // reopened.
            foreach (Item itm in ExternalFilterValue.AvailableCameras.Keys)
            {
                CheckedCollectionItem s = new CheckedCollectionItem()
                {
                    Name = itm.Name,
                    CamItem = itm,
                    IsChecked = ExternalFilterValue.AvailableCameras[itm].IvaSearch.InSearchQueue,
                    IsEnabled = ExternalFilterValue.AvailableCameras[itm].IsEnabled
                };
                _lbCamera.Items.Add(s);
                if (ExternalFilterValue.AvailableCameras[itm].IsActive)
                {
                    iActiveIndex = _lbCamera.Items.Count - 1;
                }
            }
            // Selecting here does not load a config yet: OnCameraChanged returns early while
            // WorkerFinished is false and is run again once the worker completes.
            _lbCamera.SelectedIndex = iActiveIndex;
            _cbSingleConfig.IsChecked = ExternalFilterValue.UseSingleConfig;

            // The stored shared config replaces the placeholder only when the shared option was on
            // and a config was saved before.
            if (_cbSingleConfig.IsChecked == true && ExternalFilterValue.SingleConfig != null)
            {
                _searchConfigControl.CreateVCAConfig(ExternalFilterValue.SingleConfig);
            }
            // The camera count comes from the status container as it was stored, not from a fresh
            // count of the checked rows.
            UpdateStatus();
            // With no cameras the worker is never started, so WorkerFinished stays false and the
            // selection and check handlers keep returning early.
            if (_lbCamera.Items.Count == 0)
            {
                _lblStatus.Content = "No cameras available for Ixdalin Forensic Search.";
                return;
            }
            // The worker walks its own copy of the items: Close clears the list on this thread.
            _backgroundWorker.RunWorkerAsync(_lbCamera.Items.Cast<CheckedCollectionItem>().ToList());
        }
        #endregion
        public void ShowCloseButton(bool showIt)
        {
            if (showIt)
            {
                _closeButton.Visibility = Visibility.Visible;
            }
            else
            {
                // Hidden keeps the button's layout space, so surrounding elements do not shift
                // when the button is hidden.
                _closeButton.Visibility = Visibility.Hidden;
            }
        }
        /// <summary>
        /// Rebuilds the button text, status label, icon and tooltip from the service status, the
        /// general status state and the number of selected cameras. Text is singular only for
        /// exactly one camera: 0 gives "Set filter for 0 Cameras", 1 gives "Set filter for 1
        /// Camera".
        /// </summary>
        private void UpdateStatus()
        {
            _btStartSearch.Content = "Set filter for " + ExternalFilterValue.StatusContainer.NofSelectedCameras.ToString() + " Camera" +
                    (ExternalFilterValue.StatusContainer.NofSelectedCameras == 1 ? "" : "s");
            _lblStatus.Content = ExternalFilterValue.StatusContainer.NofSelectedCameras.ToString() + " Camera" +
                    (ExternalFilterValue.StatusContainer.NofSelectedCameras == 1 ? "" : "s") + " selected.";
            if (ExternalFilterValue.StatusContainer.ServiceStatus != StatusContainer.GENERAL_STATUS.OK)
            {
                _imageStatus.Source = new BitmapImage(new Uri("pack://application:,,,/RenviLor;component/Resources/_service-error.png", UriKind.Absolute));
                _lblStatus.Content = "Forensic search backend not available.";
                _imageStatus.ToolTip = "Check your installation files.";
                _btStartSearch.IsEnabled = false;

            }
            else
            {
                switch (ExternalFilterValue.StatusContainer.StatusState)
                {
                    case StatusContainer.GENERAL_STATUS.OK:
                        {
                            // OK with nothing selected shows a grey icon and disables the button,
                            // with a hint in place of the count text.
                            if (ExternalFilterValue.StatusContainer.NofSelectedCameras == 0)
                            {
                                _imageStatus.Source = new BitmapImage(new Uri("pack://application:,,,/RenviLor;component/Resources/_ok-grey.png", UriKind.Absolute));
                                _imageStatus.ToolTip = "Status: OK - No cameras selected.";
                                _btStartSearch.IsEnabled = false;
                                _btStartSearch.Content = "Select at least 1 camera";
                                break;
                            }
                            else if (ExternalFilterValue.StatusContainer.NofSelectedCameras < _maxParallelSearchesWarning)
                            {
                                _imageStatus.Source = new BitmapImage(new Uri("pack://application:,,,/RenviLor;component/Resources/_ok-blue.png", UriKind.Absolute));
                                _btStartSearch.IsEnabled = true;
                                _imageStatus.ToolTip = "Status: OK.";
                                break;
                            }
                            // Reached only for 6 or more selected cameras: searching stays allowed
                            // but a warning icon and tooltip appear; the label is rewritten
                            // without its trailing period.
                            _imageStatus.Source = new BitmapImage(new Uri("pack://application:,,,/RenviLor;component/Resources/_warning.png", UriKind.Absolute));
                            _btStartSearch.IsEnabled = true;
                            _lblStatus.Content = ExternalFilterValue.StatusContainer.NofSelectedCameras.ToString() + " Camera" +
                                (ExternalFilterValue.StatusContainer.NofSelectedCameras > 1 ? "s" : "") + " selected";
                            _imageStatus.ToolTip = "A high number of parallel searches may result in poor performance. Please consider a smaller number of selected cameras. The maximum allowed amount of cameras is " + _maxParallelSearches.ToString();
                            break;
                        }
                    case StatusContainer.GENERAL_STATUS.INFO:
                        {
                            // For INFO the button depends only on whether any camera is selected;
                            // the label and tooltip show the container's message, for example the
                            // scaling hint or the list of cameras without metadata.
                            if (ExternalFilterValue.StatusContainer.NofSelectedCameras == 0)
                            {
                                _btStartSearch.IsEnabled = false;
                            }
                            else
                            {
                                _btStartSearch.IsEnabled = true;
                            }
                            _imageStatus.Source = new BitmapImage(new Uri("pack://application:,,,/RenviLor;component/Resources/_warning.png", UriKind.Absolute));
                            _lblStatus.Content = ExternalFilterValue.StatusContainer.StatusMessage;
                            _imageStatus.ToolTip = ExternalFilterValue.StatusContainer.StatusTooltip;



                            break;
                        }
                    case StatusContainer.GENERAL_STATUS.ERROR:
                        {
                            // ERROR always disables the search button, whatever the selection.
                            _imageStatus.Source = new BitmapImage(new Uri("pack://application:,,,/RenviLor;component/Resources/_alert.png", UriKind.Absolute));
                            _lblStatus.Content = ExternalFilterValue.StatusContainer.StatusMessage;
                            _imageStatus.ToolTip = ExternalFilterValue.StatusContainer.StatusTooltip;
                            _btStartSearch.IsEnabled = false;
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// CancelAsync only asks the worker to stop; it is seen at the worker's next camera.
        /// Clearing the list also makes the worker's Items.Count check end its loop.
        /// </summary>
        public override void Close()
        {
            _backgroundWorker.CancelAsync();
            _lbCamera.Items.Clear();
            base.Close();
        }

        /// <summary>
        /// Fetches one frame of the camera nearest SearchScopeExternal.From, sized to 1600 by 900
        /// with the aspect ratio kept, into _bitmapData. Any exception leaves _bitmapData null,
        /// which OnDoWork treats as no recording and answers with a placeholder picture.
        /// </summary>
        private void OpenPlaybackSession(Item cam)
        {
            if (ExternalFilterValue == null)
            {
                return;
            }
            try
            {
                // Cleared first so a frame from the previous camera is never taken for this one.
                _bitmapData = null;
                if (cam != null)
                {
                    _bitmapVideoSource = new BitmapVideoSource(cam);
                    _bitmapVideoSource.Width = 1600;
                    _bitmapVideoSource.Height = 900;
                    _bitmapVideoSource.SetKeepAspectRatio(true, true);
                    _bitmapVideoSource.Init();
                    // A result of another type becomes null through the as cast and is handled
                    // like a missing frame.
                    _bitmapData = _bitmapVideoSource.GetNearest(SearchScopeExternal.From) as BitmapData;
                    if (_bitmapVideoSource != null)
                    {
                        _bitmapVideoSource.Close();
                        _bitmapVideoSource = null;
                    }
                }
            }
            catch (Exception ex)
            {
                _bitmapData = null;
                if (_bitmapVideoSource != null)
                {
                    _bitmapVideoSource.Close();
                }
            }
        }

        /// <summary>
        /// Loads the selected camera's config and thumbnail into the editor after saving the
        /// previous camera's config, keeps the implicit check in step, and recounts the selection.
        /// Called from the worker completion handler with null arguments, which it does not use
        /// except to re-post itself.
        /// </summary>
        private void OnCameraChanged(object sender, EventArgs e)
        {
            if (_searchConfigControl == null)
            {
                return;
            }
            // When called off the editor's thread, the call is re-posted through the editor's
            // BeginInvoke and the method returns; the posted call runs the same checks on the
            // right thread.
            if (_searchConfigControl.InvokeRequired)
            {
                _searchConfigControl.BeginInvoke(new System.Windows.Forms.MethodInvoker(delegate ()
                {
                    OnCameraChanged(sender, e);
                }));
                return;
            }
            if (!WorkerFinished)
            {
                return;
            }
            if (ExternalFilterValue == null)
            {
                return;
            }
            if (_lbCamera.SelectedItem == null)
            {
                return;
            }
            // A disabled camera is not accepted for editing: the method returns without storing or
            // loading any config and leaves the list without a selection.
            if (!(_lbCamera.SelectedItem as CheckedCollectionItem).IsEnabled)
            {
                foreach (CheckedCollectionItem itm in _lbCamera.Items)
                {
                    if (itm.CamItem == _lastItem)
                    {
                        _lbCamera.SelectedItem = itm;
                        break;
                    }
                }
                _lbCamera.SelectedIndex = -1;
                return;
            }
            // The previous camera's editor content is saved before the editor is overwritten;
            // stillActive false clears its IsActive flag.
            if (_lastItem != null && _lbCamera.SelectedItem != null)
            {
                StoreConfig(_lastItem, false);
            }
            _lastItem = (_lbCamera.SelectedItem as CheckedCollectionItem).CamItem;
            // At most one row carries ImplicitCheck: a camera checked only because it was opened
            // for editing is unchecked again when another camera is opened. Cameras the user
            // checked directly keep their check.
            foreach (CheckedCollectionItem itm in _lbCamera.Items)
            {
                if (itm.ImplicitCheck)
                {
                    itm.IsChecked = false;
                    itm.ImplicitCheck = false;
                    break;
                }
            }
            // Opening an unchecked camera checks it and records that the check was implicit, so
            // the shown camera always counts as selected.
            if (!(_lbCamera.SelectedItem as CheckedCollectionItem).IsChecked)
            {
                (_lbCamera.SelectedItem as CheckedCollectionItem).ImplicitCheck = true;
                (_lbCamera.SelectedItem as CheckedCollectionItem).IsChecked = true;
            }
            if (ExternalFilterValue.AvailableCameras.ContainsKey(_lastItem))
            {
                // With the shared option on, the editor keeps its current content, so the same
                // rules carry over from camera to camera.
                if (_cbSingleConfig.IsChecked == false)
                {
                    // A saved per-camera config is used only when longer than 4 bytes; a shorter
                    // one, such as a one-byte placeholder, falls back to the result found by the
                    // worker's metadata lookup.
                    if (ExternalFilterValue.AvailableCameras[_lastItem].IvaSearch.SearchConfig.Length > 4)
                    {
                        _searchConfigControl.CreateVCAConfig(ExternalFilterValue.AvailableCameras[_lastItem].IvaSearch.SearchConfig);
                    }
                    else _searchConfigControl.CreateVCAConfig(ExternalFilterValue.AvailableCameras[_lastItem].ConfigSearch.ActualSearchResult);
                }
                // Thumbnails are filled in by the worker; a camera without one gets the theme's
                // no-recording picture.
                if (ExternalFilterValue.AvailableCameras[_lastItem].ConfigSearch.Thumbnail != null)
                {
                    _searchConfigControl.AddImageToVCA(ExternalFilterValue.AvailableCameras[_lastItem].ConfigSearch.Thumbnail);
                }
                else
                {
                    if (ClientControl.Instance.Theme.ThemeType == ThemeType.Dark)
                    {
                        _searchConfigControl.AddImageToVCA(Properties.Resources.screenDark_noRec);
                    }
                    else
                    {
                        _searchConfigControl.AddImageToVCA(Properties.Resources.screenLight_noRec);
                    }
                }
                // Marking the camera active lets Init reselect it the next time the editor opens.
                ExternalFilterValue.AvailableCameras[_lastItem].IsActive = true;
            }
            else
            {
                _lblStatus.Content = "No information for " + _lastItem.Name + " found!";
            }
            // Recounted here because the implicit check above may have changed how many rows are
            // checked.
            int iSelected = 0;
            foreach (CheckedCollectionItem itm in _lbCamera.Items)
            {
                if (itm.IsChecked)
                {
                    iSelected++;
                }
            }
            ExternalFilterValue.StatusContainer.NofSelectedCameras = iSelected;
            UpdateStatus();
        }

        public event Action CloseEvent;
        public event Action RepositionEvent;

        /// <summary>
        /// Saves the setup, marks the filter as set through Value, and raises CloseEvent directly.
        /// The event is marked handled only when it came from the button itself, not when it
        /// bubbled up from a child.
        /// </summary>
        private void OnForensicSearch(object sender, RoutedEventArgs e)
        {
            if (e.Source.Equals(sender))
            {
                e.Handled = true;
            }
            else
            {
                e.Handled = false;
            }

            WriteSetupToFilter();
            this.ExternalFilterValue.Value = true;
            CloseEvent?.Invoke();
        }

        /// <summary>
        /// Copies the editor content and the list's check states into ExternalFilterValue, then
        /// disposes the editor. Only the first call after Init does anything, because the null
        /// check returns once the editor has been released.
        /// </summary>
        private void WriteSetupToFilter()
        {
            if (_searchConfigControl == null)
            {
                return;
            }
            byte[] singleConfig = new byte[1];
            _searchConfigControl?.RetrieveVCAConfig(ref singleConfig);
            // The editor's current content becomes the shared config whether or not the shared
            // option is on; it also serves as the fallback below.
            ExternalFilterValue.SingleConfig = singleConfig;
            ExternalFilterValue.UseSingleConfig = _cbSingleConfig.IsChecked;
            // The button caption becomes the filter's status text, for example "Set filter for 3
            // Cameras".
            ExternalFilterValue.Status = _btStartSearch.Content.ToString();

            // Every camera is taken out of the queue first, so cameras missing from the list end
            // up unqueued and listed cameras follow their check boxes.
            foreach (SearchTupleContainer ivaSearch in ExternalFilterValue.AvailableCameras.Values)
            {
                ivaSearch.IvaSearch.InSearchQueue = false;
            }
            foreach (CheckedCollectionItem itm in _lbCamera.Items)
            {
                if (ExternalFilterValue.AvailableCameras.ContainsKey(itm.CamItem))
                {
                    ExternalFilterValue.AvailableCameras[itm.CamItem].IvaSearch.InSearchQueue = itm.IsChecked;
                    if (ExternalFilterValue.UseSingleConfig == true)
                    {
                        ExternalFilterValue.AvailableCameras[itm.CamItem].IvaSearch.SearchConfig = ExternalFilterValue.SingleConfig;
                    }
                    // Any camera whose stored config is 9 bytes or fewer also receives the shared
                    // config, so every listed camera leaves with a config of some kind.
                    if (ExternalFilterValue.AvailableCameras[itm.CamItem].IvaSearch.SearchConfig.Length < 10)
                    {
                        ExternalFilterValue.AvailableCameras[itm.CamItem].IvaSearch.SearchConfig = ExternalFilterValue.SingleConfig;
                    }
                }

            }
            // The selected camera is stored last, with stillActive true, so it is reselected on
            // the next Init and its rule set is decoded from the editor content.
            if (_lbCamera.SelectedItem != null)
            {
                StoreConfig((_lbCamera.SelectedItem as CheckedCollectionItem).CamItem, true);
            }
            _searchConfigControl.Dispose();
            _searchConfigControl = null;
        }

        /// <summary>
        /// Reads the editor content and, if it is longer than 4 bytes, stores it as the camera's
        /// search config, sets IsActive, and rebuilds the camera's rule set from the decoded rules.
        /// Nothing changes when the camera is null, the editor is gone, the config is 4 bytes or
        /// fewer, or the camera is not available.
        /// </summary>
        private void StoreConfig(Item cam, bool stillActive)
        {
            if (cam == null)
            {
                return;
            }
            byte[] config = new byte[1];
            if (_searchConfigControl != null)
            {
                _searchConfigControl.RetrieveVCAConfig(ref config);
                if (config.Length > 4)
                {
                    using (CVCDDecoder decoder = new CVCDDecoder())
                    {
                        if (ExternalFilterValue.AvailableCameras.ContainsKey(cam))
                        {
                            ExternalFilterValue.AvailableCameras[cam].IvaSearch.SearchConfig = config;
                            ExternalFilterValue.AvailableCameras[cam].IsActive = stillActive;
                            // Only the rule part extracted from the config is handed to the
                            // decoder.
                            byte[] reader = MetadataExtractor.GetRuleConfig(config);
                            // If decoding fails, the new config is kept but the rule set keeps its
                            // old entries; on success it is cleared and refilled with one entry
                            // per rule id byte, holding type, name and type name.
                            if (decoder.decodeRuleConfig(reader))
                            {
                                ExternalFilterValue.AvailableCameras[cam].IvaSearch.Ruleset.Clear();
                                foreach (KeyValuePair<byte, VCDRuleSetup> r in decoder.getRules())
                                {
                                    ExternalFilterValue.AvailableCameras[cam].IvaSearch.Ruleset.Add(r.Key, new SearchHandlerIVA.ConfigContainer()
                                    {
                                        Type = r.Value.m_ruleType,
                                        RuleName = r.Value.m_ruleName,
                                        TypeName = r.Value.m_ruleTypeName
                                    });
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// handler for cancel search
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnCancelSearch(object sender, RoutedEventArgs e)
        {
            if (e.Source.Equals(sender))
            {
                e.Handled = true;
            }
            else
            {
                e.Handled = false;
            }
            // Stopping is left to the filter value; this handler only requests it and records the
            // status text.
            ExternalFilterValue.FireStopRequest();
            ExternalFilterValue.Status = "Canceled";
        }

        /// <summary>
        /// Runs on the worker thread over the copied list passed to RunWorkerAsync. For each
        /// available, enabled camera it loads a thumbnail if none exists, asks for the metadata
        /// config and time range within the search scope, and flags cameras without usable
        /// metadata. Cancellation is checked once per available camera.
        /// </summary>
        private void OnDoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;
            // Counts fetched thumbnails for progress: with 4 rows the reports are 25, 50, 75 and
            // 100 by integer division. Cameras that already have a thumbnail do not advance it, so
            // the last report can stay below 100.
            int cur = 1;
            worker.ReportProgress(0);
            WorkerFinished = false;
            try
            {
                string noMetadata = "";
                foreach (CheckedCollectionItem itm in (List<CheckedCollectionItem>)e.Argument)
                {
                    if (ExternalFilterValue.AvailableCameras.ContainsKey(itm.CamItem))
                    {
                        if (worker.CancellationPending == true)
                        {
                            e.Cancel = true;
                            break;
                        }
                        if (itm.IsEnabled)
                        {
                            // The list empties when Close runs, which ends the loop early.
                            if (_lbCamera.Items.Count == 0){ break;}
                            if (ExternalFilterValue.AvailableCameras[itm.CamItem].ConfigSearch.Thumbnail == null)
                            {
                                OpenPlaybackSession(itm.CamItem);
                                if (_lbCamera.Items.Count > 0)
                                {
                                    worker.ReportProgress(100 * cur++ / _lbCamera.Items.Count);
                                }
                                // The log line records whether a frame came back for this camera.
                                if (_bitmapData != null)
                                {
                                    Loging.SendLog(false, "GotBitmapData: " + itm.CamItem.Name, ref FSA_PluginDefinition.LogFile, "Worker Thread");
                                    // The frame is copied into a new Bitmap so the stored
                                    // thumbnail does not depend on the returned frame data;
                                    // both are released after the copy.
                                    using (Bitmap frame = _bitmapData.GetBitmap())
                                    {
                                        ExternalFilterValue.AvailableCameras[itm.CamItem].ConfigSearch.Thumbnail = new Bitmap(frame);
                                    }
                                    _bitmapData.Dispose();
                                }
                                else
                                {
                                    // No frame: the theme's no-recording picture is stored as the
                                    // thumbnail, copied into a new Bitmap.
                                    Loging.SendLog(false, "NO BitmapData: " + itm.CamItem.Name, ref FSA_PluginDefinition.LogFile, "Worker Thread");
                                    if (ClientControl.Instance.Theme.ThemeType == ThemeType.Dark)
                                    {
                                        ExternalFilterValue.AvailableCameras[itm.CamItem].ConfigSearch.Thumbnail = new Bitmap(Properties.Resources.screenDark_noRec);
                                    }
                                    else
                                    {
                                        ExternalFilterValue.AvailableCameras[itm.CamItem].ConfigSearch.Thumbnail = new Bitmap(Properties.Resources.screenLight_noRec);
                                    }
                                }
                            }
                            // These starting values are replaced by the out parameters of
                            // GetMetadataConfig, which also sets the camera's queue start and stop
                            // times.
                            DateTime to = SearchScopeExternal.To;
                            DateTime from = SearchScopeExternal.From;
                            ExternalFilterValue.AvailableCameras[itm.CamItem].ConfigSearch.InitializeResult(FSA_SearchFilter_IVA.GetMetadataConfig(itm.CamItem, SearchScopeExternal.From, SearchScopeExternal.To, out from, out to, true));
                            ExternalFilterValue.AvailableCameras[itm.CamItem].IvaSearch.StartTime = from;
                            ExternalFilterValue.AvailableCameras[itm.CamItem].IvaSearch.StopTime = to;
                            Loging.SendLog(false, "Checking VCD data for: " + itm.CamItem.Name, ref FSA_PluginDefinition.LogFile, "Worker Thread");
                            itm.NoMetadata = "";

                            // A camera is flagged only when the lookup gave fewer than 4 bytes (or
                            // nothing) and the range is unusable: from left at DateTime.MinValue,
                            // to at DateTime.MaxValue, from not before to, or no config search.
                            if (ExternalFilterValue.AvailableCameras[itm.CamItem].ConfigSearch.ActualSearchResult == null ||
                                ExternalFilterValue.AvailableCameras[itm.CamItem].ConfigSearch.ActualSearchResult.Length < 4)
                            {
                                if (from == DateTime.MinValue || 
                                    to == DateTime.MaxValue || 
                                    from >= to ||
                                    ExternalFilterValue.AvailableCameras[itm.CamItem].ConfigSearch == null)
                                {
                                    itm.NoMetadata = "No metadata available in the given search scope.";
                                    // Names pile up as "Cam A; Cam B; " and become the tooltip of
                                    // the INFO status set after the loop.
                                    noMetadata += itm.CamItem.Name + "; ";
                                }
                            }
                        }
                    }
                }
                if (noMetadata != "")
                {
                    ExternalFilterValue.StatusContainer.SetStatus("No metadata found in the current search time.", noMetadata, StatusContainer.GENERAL_STATUS.INFO);
                }
            }
            catch(Exception ex)
            {
                // Logged here and rethrown so the completion handler sees it in e.Error.
                Loging.SendLog(false, "Error: " + ex.Message, ref FSA_PluginDefinition.LogFile, "Worker Thread");
                // The completion handler reports it.
                throw;
            }

        }
        /// <summary>
        /// Runs when the worker ends: shows the outcome, sets WorkerFinished, detaches this
        /// worker's handlers, then runs OnCameraChanged so the selected camera's config and
        /// thumbnail load now that its guard passes.
        /// </summary>
        private void OnRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Cancellation is checked before the error, so a cancelled run is reported as
            // cancelled.
            if (e.Cancelled == true)
            {
                _lblStatus.Content = "Thumbnail process canceled!";
            }
            else if (e.Error != null)
            {
                _lblStatus.Content = "Error: " + e.Error.Message;
            }
            else
            {
                _lblStatus.Content = "Ready!";
                // The selected camera's thumbnail may have been loaded only after it was first
                // shown, so it is applied again here, unless the filter was set or the editor
                // left meanwhile, which releases the config control.
                if (_lbCamera.SelectedItem != null)
                {
                    if(ExternalFilterValue.AvailableCameras.ContainsKey((_lbCamera.SelectedItem as CheckedCollectionItem).CamItem))
                    {
                        if (ExternalFilterValue.AvailableCameras[(_lbCamera.SelectedItem as CheckedCollectionItem).CamItem].ConfigSearch.Thumbnail != null)
                        {
                            _searchConfigControl?.AddImageToVCA(ExternalFilterValue.AvailableCameras[(_lbCamera.SelectedItem as CheckedCollectionItem).CamItem].ConfigSearch.Thumbnail);
                        }
                    }
                }
            }
            WorkerFinished = true;
            // UpdateStatus runs before the camera load and again after it, because OnCameraChanged
            // can return early without updating the status.
            UpdateStatus();
            (sender as BackgroundWorker).DoWork -= OnDoWork;
            (sender as BackgroundWorker).ProgressChanged -= OnThumbnailProgress;
            (sender as BackgroundWorker).RunWorkerCompleted -= OnRunWorkerCompleted;
            OnCameraChanged(null, null);
            UpdateStatus();
        }
        /// <summary>
        /// Shows the worker's percentage in the status label and logs it.
        /// </summary>
        private void OnThumbnailProgress(object sender, ProgressChangedEventArgs e)
        {
            _lblStatus.Content = "Loading thumbanils: " + e.ProgressPercentage.ToString() + "%";
            Loging.SendLog(false, "Loading Thumbnail: " + e.ProgressPercentage.ToString(), ref FSA_PluginDefinition.LogFile, "Thumbnail loader");
        }

        /// <summary>
        /// Colours the clicked label red; the sender must be a Label.
        /// </summary>
        private void TextBoxFocus(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            (sender as System.Windows.Controls.Label).Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 0, 0));
        }

        /// <summary>
        /// Saves the setup like OnForensicSearch but leaves the filter's Value untouched, and
        /// raises CloseEvent through the delegate's BeginInvoke rather than calling it directly.
        /// </summary>
        private void OnExitButtonClick(object sender, RoutedEventArgs e)
        {
            if (e.Source.Equals(sender))
            {
                e.Handled = true;
            }
            else
            {
                e.Handled = false;
            }
            WriteSetupToFilter();
            CloseEvent?.BeginInvoke(null, null);
        }

        /// <summary>
        /// Only the flag changes here; the editor content is unchanged, and the shared config is
        /// applied to the cameras in WriteSetupToFilter.
        /// </summary>
        private void OnSingleSelectChange(object sender, RoutedEventArgs e)
        {
            if (e.Source.Equals(sender))
            {
                e.Handled = true;
            }
            else
            {
                e.Handled = false;
            }
            ExternalFilterValue.UseSingleConfig = _cbSingleConfig.IsChecked;
        }

        /// <summary>
        /// Keeps the selection at or below the cap and recounts it after a row's check box is
        /// clicked. Clicks are ignored until the worker has finished.
        /// </summary>
        private void OnCollectionItemClick( object sender, RoutedEventArgs e)
        {
            if (!WorkerFinished)
            {
                Loging.SendLog(false, "Worker not finished: return", ref FSA_PluginDefinition.LogFile, "Item clicked");
                return;
            }
            if (e.Source.Equals(sender))
            {
                e.Handled = true;
            }
            else
            {
                e.Handled = false;
            }
            if (sender as System.Windows.Controls.CheckBox != null)
            {
                // The stored count is from before this click, so with 10 already selected an
                // eleventh check is undone. Unchecking at the cap still works, since the box ends
                // up unchecked either way.
                if (ExternalFilterValue.StatusContainer.NofSelectedCameras >= _maxParallelSearches)
                {
                    (sender as System.Windows.Controls.CheckBox).IsChecked = false;
                }
            }
            int iSelected = 0;
            foreach (CheckedCollectionItem itm in _lbCamera.Items)
            {
                if (itm.IsChecked)
                {
                    iSelected++;
                }
            }
            ExternalFilterValue.StatusContainer.NofSelectedCameras = iSelected;
            UpdateStatus();
        }

        /// <summary>
        /// Checking "all" adds unchecked, enabled rows in list order until the cap is reached: with
        /// 3 selected, at most 7 more are checked. Unchecking clears every row, disabled or
        /// implicitly checked ones included. Clicks are ignored until the worker has finished.
        /// </summary>
        private void OnCheckAll(object sender, RoutedEventArgs e)
        {
            if (!WorkerFinished)
            {
                return;
            }
            if (e.Source.Equals(sender))
            {
                e.Handled = true;
            }
            else
            {
                e.Handled = false;
            }
            if (_cbAll.IsChecked == true)
            {
                // The remaining budget is clamped to the range 0 to the cap, so a stored count
                // above the cap adds nothing.
                int check = _maxParallelSearches - ExternalFilterValue.StatusContainer.NofSelectedCameras;
                if (check < 0) check = 0;
                if (check > _maxParallelSearches) check = _maxParallelSearches;
                foreach (CheckedCollectionItem itm in _lbCamera.Items)
                {
                    if (check == 0) break;
                    if (itm.IsChecked == false && itm.IsEnabled == true)
                    {
                        itm.IsChecked = true;
                        check--;
                    }
                }
            }
            else
            {
                foreach (CheckedCollectionItem itm in _lbCamera.Items)
                {
                    itm.IsChecked = false;
                }
            }
            int iSelected = 0;
            foreach (CheckedCollectionItem itm in _lbCamera.Items)
            {
                if (itm.IsChecked)
                {
                    iSelected++;
                }
            }
            ExternalFilterValue.StatusContainer.NofSelectedCameras = iSelected;
            UpdateStatus();
        }
        /// <summary>
        /// One bindable row of the camera list. Setters raise PropertyChanged for the derived
        /// Styling and LabelVisibility properties too, so the list redraws when their inputs
        /// change.
        /// </summary>
        public class CheckedCollectionItem : INotifyPropertyChanged
        {
            private bool _isChecked;
            private bool _isEnabled;

            public Item CamItem { get; set; }
            public string Name { get; set; }
            public bool IsChecked
            {
                get
                {
                    return _isChecked;
                }
                set
                {
                    _isChecked = value;
                    OnPropertyChanged("IsChecked");
                }
            }

            /// <summary>
            /// An empty string means metadata is available; any text marks the row as having none.
            /// </summary>
            private string _noMetadata = "";
            public string NoMetadata
            {
                get
                {
                    return _noMetadata;
                }
                set
                {
                    _noMetadata = value;
                    OnPropertyChanged("NoMetadata");
                    OnPropertyChanged("Styling");
                    OnPropertyChanged("LabelVisibility");
                }
            }
            /// <summary>
            /// The label is visible only while NoMetadata is empty.
            /// </summary>
            public Visibility LabelVisibility
            {
                get { if (NoMetadata == "") { return Visibility.Visible; } else { return Visibility.Collapsed; } }
            }
            /// <summary>
            /// True when the row was checked only because it was opened for editing;
            /// OnCameraChanged unchecks such a row when another camera is opened.
            /// </summary>
            public bool ImplicitCheck { get; set; }
            public bool IsEnabled
            {
                get
                {
                    return _isEnabled;
                }
                set
                {
                    _isEnabled = value;
                    OnPropertyChanged("IsEnabled");
                    OnPropertyChanged("Styling");
                }
            }

            /// <summary>
            /// Italic marks rows that are disabled or have no metadata.
            /// </summary>
            public System.Windows.FontStyle Styling
            {
                get
                {
                    if (IsEnabled == false || NoMetadata != "")
                    {
                        return FontStyles.Italic;
                    }
                    return FontStyles.Normal;
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            private void OnPropertyChanged(string property)
            {
                if(PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(property));
                }
            }
        }


        private void _dateTimeConfig_SelectedDatesChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {

        }

        /// <summary>
        /// Opens the button's own context menu anchored to the button, and marks the click handled.
        /// </summary>
        private void _btMore_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.Button button = sender as System.Windows.Controls.Button;
            System.Windows.Controls.ContextMenu cm = button.ContextMenu;
            cm.PlacementTarget = button;
            cm.IsOpen = true;
            e.Handled = true;
        }

        /// <summary>
        /// Raises RepositionEvent through the delegate's BeginInvoke, without waiting for the
        /// handlers.
        /// </summary>
        private void repositionClick(object sender, RoutedEventArgs e)
        {
            RepositionEvent?.BeginInvoke(null, null);
        }

        private void _btPushToCam_Click(object sender, RoutedEventArgs e)
        {
        }
    }
}
