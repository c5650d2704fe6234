/*
 * Provides the inline search-filter buttons that open a topmost configuration window and a topmost
 * progress window, each toggled by its own button. Init subscribes to the FilterValue_IVA update
 * and stop events, and Close cancels a search and unsubscribes them, so the two calls must bracket
 * the control's lifetime. When the configuration window closes, FilterWindowPosition saves its
 * position to a per-user file together with a fingerprint of the monitor layout. The next time the
 * window opens, that position is restored only if the fingerprint still matches. The reload button
 * appears when a search stops or the scope changes, and hides when a new configuration replaces
 * the old result.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using VideoOS.Platform;
using VideoOS.Platform.Search;

using RenviLor.SearchAgent;

namespace RenviLor.SearchUserControl
{
    /// <summary>
    /// This class implements a Search filter control.
    /// </summary>
    public partial class FSA_VCDInlineEditControl : SearchFilterEditControl
    {
        /// <summary>
        /// Non-null only while the configuration window is open; OnConfigure uses null to decide
        /// between opening and closing it, and OnSearchConfigWindowClosed resets it.
        /// </summary>
        private WpfSearchConfigWindow _wpfSearchConfigWindow;
        /// <summary>
        /// Follows the same toggle rule for the progress window and is reset in
        /// OnProgressWindowClosed.
        /// </summary>
        private WpfProgressWindow _wpfProgressWindow;
        /// <summary>
        /// A new popup is created each time the progress window opens, and its cancel requests are
        /// routed to OnCancelRequest.
        /// </summary>
        public StatusPopup _statusPopup { get; private set; }

        /// <summary>
        /// Copied from the configuration at construction and pushed into the filter value in Init.
        /// </summary>
        private FilterValue_IVA.ERulesetScope RulesetScope { get; set; }

        /// <summary>
        /// Set to null in Close so that a configuration window closing afterwards skips saving;
        /// Init recreates it if the control is initialised again.
        /// </summary>
        FilterWindowPosition _windowPos = new FilterWindowPosition();

        /// <summary>
        /// Create a new instance of the FSASearchFilterEditControl class
        /// </summary>
        public FSA_VCDInlineEditControl(FSAFilterConfiguration forensicSearchAgentFilterConfiguration)
        {
            RulesetScope = forensicSearchAgentFilterConfiguration.RulesetScope;
            InitializeComponent();
        }

        public override void Init()
        {
            base.Init();

            if (_windowPos == null)
                _windowPos = new FilterWindowPosition();

            FilterValue_IVA filterValue = FilterValue as FilterValue_IVA;
            // Both handlers are removed in Close; they touch the buttons, so subscribing without
            // that pairing would keep updating a closed control.
            filterValue.Updated += OnFilterUpdate;
            filterValue.StopEvent += OnStopEvent;
            filterValue.RuleSetScope = RulesetScope;

            // A disabled filter still shows its display text, but neither window can be opened.
            if (filterValue.IsDisabled)
            {
                _bConfigure.Content = filterValue.DisplayValue;
                _bConfigure.IsEnabled = false;
                _bStatusInfo.IsEnabled = false;
            }

            // Reload stays hidden until a search stops or the scope changes.
            _bReloadSearch.Visibility = Visibility.Collapsed;
        }

        public override void Close()
        {
            _windowPos = null;
            base.Close();
            FilterValue_IVA filterValue = FilterValue as FilterValue_IVA;
            filterValue.CancelSearchRequested(0);
            filterValue.Updated -= OnFilterUpdate;
            filterValue.StopEvent -= OnStopEvent;
        }

        private void OnStopEvent()
        {
            // After a search stops, this lets the user run it again through OnReloadSearch.
            _bReloadSearch.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Opens and closes the filter window for search configuration
        /// </summary>
        public void OnConfigure(Object sender, RoutedEventArgs e)
        {
            EnvironmentManager.Instance.Log(false, FSA_PluginDefinition.StaticName + ": XAML Inline filter", "On Configure");

            if (_wpfSearchConfigWindow == null)
            {
                // Open up the control
                EnvironmentManager.Instance.Log(false, FSA_PluginDefinition.StaticName + ": XAML Inline filter", "- Creating filter control");
                // M11 is the horizontal DPI scale, for example 1.5 at 144 DPI; PointToScreen
                // returns device pixels, so positions are divided by it to get WPF units.
                double dpiFactor = PresentationSource.FromVisual(this).CompositionTarget.TransformToDevice.M11;
                Point myInlinePos = _bConfigure.PointToScreen(new Point());
                // Aims to open the window 570 units above the button, clamped to the screen top.
                // With the button at Y=900 px and a factor of 1.5, this gives (900 − 855) / 1.5 =
                // 30. At Y=600 the result would be negative, so it becomes 0.
                double initialTop = Math.Max((myInlinePos.Y - 570 * dpiFactor) / dpiFactor, 0);
                double initialLeft = myInlinePos.X / dpiFactor;

                // The edit control starts with an empty configuration; the real filter value and
                // scope arrive through Init below.
                _wpfSearchConfigWindow = new WpfSearchConfigWindow(new FSA_VCDSearchFilterEditControl(new FSAFilterConfiguration()), initialTop, initialLeft);

                EnvironmentManager.Instance.Log(false, FSA_PluginDefinition.StaticName + ": XAML Inline filter", "- Created filter control");
                // Loads the saved position; IsInit ends up false if there is no file, the layout
                // differs, or reading fails.
                _windowPos.Init();
                EnvironmentManager.Instance.Log(false, FSA_PluginDefinition.StaticName + ": XAML Inline filter", "- After window pos init: top: " + _windowPos.Top + " left: " + _windowPos.Left + " isInit: " + _windowPos.IsInit);
                // Subscribed before Show so that a close from any source saves the position and
                // clears the field.
                _wpfSearchConfigWindow.Closed += OnSearchConfigWindowClosed;

                EnvironmentManager.Instance.Log(false, FSA_PluginDefinition.StaticName + ": XAML Inline filter", "---- Init filter control start ----");
                _wpfSearchConfigWindow.Init(FilterValue, SearchScope);
                EnvironmentManager.Instance.Log(false, FSA_PluginDefinition.StaticName + ": XAML Inline filter", "---- Init filter control done ----");

                // The saved position is used only when Init confirmed that the monitor layout
                // matches.
                if (!_windowPos.IsInit)
                {
                    _wpfSearchConfigWindow.Top = initialTop;
                    _wpfSearchConfigWindow.Left = initialLeft;
                }
                else
                {
                    _wpfSearchConfigWindow.Top = _windowPos.Top;
                    _wpfSearchConfigWindow.Left = _windowPos.Left;
                }

                _wpfSearchConfigWindow.Topmost = true;
                EnvironmentManager.Instance.Log(false, FSA_PluginDefinition.StaticName + ": XAML Inline filter", "- Showing filter control at: " + _wpfSearchConfigWindow.Top + "x" + _wpfSearchConfigWindow.Left);
                _wpfSearchConfigWindow.Show();
                // Opening the configuration hides reload, since the search will be reconfigured.
                _bReloadSearch.Visibility = Visibility.Collapsed;
                EnvironmentManager.Instance.Log(false, FSA_PluginDefinition.StaticName + ": XAML Inline filter", "- Showing filter control done");
            }
            else
            {
                // Close all open popups
                EnvironmentManager.Instance.Log(false, FSA_PluginDefinition.StaticName + ": XAML Inline filter", "- Filter was open - closing it");
                // Only requests the close; the field is cleared later by
                // OnSearchConfigWindowClosed.
                _wpfSearchConfigWindow.EditControlCloseEvent();
            }

        }

        /// <summary>
        /// Opens and closes the filter window for search status (progress)
        /// </summary>
        public void OnStatusInfo(Object sender, RoutedEventArgs e)
        {
            if (_wpfProgressWindow == null)
            {
                _statusPopup = new StatusPopup();
                _statusPopup.CancelRequest += OnCancelRequest;

                _wpfProgressWindow = new WpfProgressWindow(_statusPopup);
                // The progress window reads its data from the filter value's status container.
                _wpfProgressWindow.Init((FilterValue as FilterValue_IVA).StatusContainer.ProgressLookup);

                _wpfProgressWindow.Closed += OnProgressWindowClosed;

                // Position window
                double dpiFactor = PresentationSource.FromVisual(this).CompositionTarget.TransformToDevice.M11;
                Point loc = _bStatusInfo.PointToScreen(new Point());
                // Places the window just below the status button; for example, Y=300 with Height
                // 30 at factor 1.0 gives Top 330.
                _wpfProgressWindow.Top = Math.Max((loc.Y + _bStatusInfo.Height) / dpiFactor, 0);
                _wpfProgressWindow.Left = loc.X / dpiFactor;

                _wpfProgressWindow.Topmost = true;
                _wpfProgressWindow.Show();
            }
            else
            {
                // Detached before closing so that the discarded popup can no longer cancel
                // searches; a fresh popup is subscribed on the next open.
                _statusPopup.CancelRequest -= OnCancelRequest;
                _wpfProgressWindow.EditControlCloseEvent();
            }
        }

        /// <summary>
        /// Passes the popup's transaction id through to the filter value.
        /// </summary>
        private void OnCancelRequest(ulong transactionId)
        {
            (FilterValue as FilterValue_IVA).CancelSearchRequested(transactionId);
        }

        private void OnSearchConfigWindowClosed(object sender, EventArgs e)
        {
            // This is null after Close, so the position is saved only while the control is live.
            if(_windowPos != null)
            {
                _windowPos.Top = _wpfSearchConfigWindow.Top;
                _windowPos.Left = _wpfSearchConfigWindow.Left;
                // Records the current monitor layout so that Init can tell whether this position
                // still applies.
                _windowPos.GenerateDisplayString(true);
                // Makes Close write the file rather than delete it.
                _windowPos.IsInit = true;
                _windowPos.Close();
            }

            _wpfSearchConfigWindow.Closed -= OnSearchConfigWindowClosed;
            _wpfSearchConfigWindow = null;

            FilterValue_IVA filterValue = FilterValue as FilterValue_IVA;
            if (filterValue.Value) // Value changed => invalidate old result
                _bReloadSearch.Visibility = Visibility.Collapsed;
            _bConfigure.Content = filterValue.DisplayValue;
        }

        private void OnProgressWindowClosed(object sender, EventArgs e)
        {
            _wpfProgressWindow.Closed -= OnProgressWindowClosed;
            _wpfProgressWindow = null;
        }

        /// <summary>
        /// Sets Value back to true, the flag that OnFilterUpdate clears on a scope change.
        /// </summary>
        private void OnReloadSearch(Object sender, RoutedEventArgs e)
        {
            (FilterValue as FilterValue_IVA).Value = true;
        }

        private void OnFilterUpdate()
        {
            FilterValue_IVA filterValue = FilterValue as FilterValue_IVA;
            // Runs once per change because the flag is reset here; Value is cleared and reload is
            // shown so the user can rerun for the new scope.
            if (filterValue.ScopeChanged)
            {
                filterValue.ScopeChanged = false;
                filterValue.Value = false;
                _bReloadSearch.Visibility = Visibility.Visible;
            }
            _bConfigure.Content = filterValue.DisplayValue;
        }
    }

    /// <summary>
    /// Keeps the configuration window's last screen position and a monitor-layout fingerprint,
    /// stored as base-class properties and serialized to a per-user XML file.
    /// </summary>
    internal class FilterWindowPosition : VideoOS.Platform.Client.ConfigurationItemBase
    {
        public double Top { get; set; }
        public double Left { get; set; }

        public string DisplayString { get; set; } = "unset";
        public bool IsInit { get; set; }

        /// <summary>
        /// For each screen, appends its index, device name and primary flag; two screens might give
        /// "0\\.\DISPLAY1True1\\.\DISPLAY2False". With update false, DisplayString is left
        /// unchanged.
        /// </summary>
        public string GenerateDisplayString(bool update)
        {
            string displayString = string.Empty;
            int index = 0;
            foreach (System.Windows.Forms.Screen s in System.Windows.Forms.Screen.AllScreens)
            {
                displayString += index.ToString();
                displayString += s.DeviceName;
                displayString += s.Primary.ToString();
                index++;
            }

            if(update)
                DisplayString = displayString;

            return displayString;
        }

        public void Init()
        {
            // Assumed true here; each failure path below resets it to false.
            IsInit = true;
            try
            {
                EnvironmentManager.Instance.Log(false, FSA_PluginDefinition.StaticName + ": WindowPos", "Config file: " + GetConfigName());
                // On the first run an empty file is created and the caller falls back to the
                // default position.
                if (!System.IO.File.Exists(GetConfigName()))
                {
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(GetConfigName()));
                    System.IO.File.CreateText(GetConfigName()).Dispose();
                    IsInit = false;
                    EnvironmentManager.Instance.Log(false, FSA_PluginDefinition.StaticName + ": WindowPos", "Config file: did not exist");
                }
                else
                {
                    System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
                    string sFile = System.IO.File.ReadAllText(GetConfigName());
                    xmlDoc.LoadXml(sFile);

                    var child = xmlDoc.DocumentElement;

                    Deserialize(child);

                    // Also refreshes DisplayString, so a later Close stores the current layout;
                    // coordinates saved under a different layout are discarded.
                    if (GenerateDisplayString(true) != GetProperty(FSA_PluginDefinition.PropDisplayString))
                    {
                        EnvironmentManager.Instance.Log(false, FSA_PluginDefinition.StaticName + ": InlineFilter", "Old Display String did not match current display string: " + GetProperty(FSA_PluginDefinition.PropDisplayString) + " vs. " + DisplayString);
                        Top = 0;
                        Left = 0;
                        IsInit = false;
                    }
                    else
                    {
                        // A malformed value throws, and the catch below then leaves IsInit false.
                        Top = Convert.ToDouble(GetProperty(FSA_PluginDefinition.PropDisplayHintTop));
                        Left = Convert.ToDouble(GetProperty(FSA_PluginDefinition.PropDisplayHintLeft));
                    }
                    EnvironmentManager.Instance.Log(false, FSA_PluginDefinition.StaticName + ": InlineFilter", "Config file: Top: " + Top + " - Left: " + Left + " DisplayString: IsInit: " + IsInit);
                }
            }
            catch (Exception err)
            {
                // This also catches the empty file created on the first run, because loading it as
                // XML throws.
                EnvironmentManager.Instance.Log(true, FSA_PluginDefinition.StaticName + ": InlineFilter", "Error: " + err.Message);
                IsInit = false;
            }

        }

        private static string GetConfigName()
        {
            // Init and Close both use this path under the per-user application data folder.
            return System.Windows.Forms.Application.UserAppDataPath + @"\Ixdalin\FSA\" + "FSA2022A" + ".cfg";
        }

        public void Close()
        {
            // Coordinates are stored as strings in the base-class properties before serializing.
            SetProperty(FSA_PluginDefinition.PropDisplayHintTop, Convert.ToString(Top));
            SetProperty(FSA_PluginDefinition.PropDisplayHintLeft, Convert.ToString(Left));
            SetProperty(FSA_PluginDefinition.PropDisplayString, DisplayString);

            if (!System.IO.File.Exists(GetConfigName()))
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(GetConfigName()));
                System.IO.File.CreateText(GetConfigName()).Dispose();
            }

            // If the position is not valid, the file is deleted so the next Init falls back to the
            // default position.
            if (IsInit)
            {
                string sXMLNew = this.SerializeToString();
                System.IO.File.WriteAllText(GetConfigName(), sXMLNew);
            }
            else
            {
                System.IO.File.Delete(GetConfigName());
            }
        }
    }
}
