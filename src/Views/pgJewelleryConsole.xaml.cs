/*
 * Runs a console page that shows either a dashboard or one embedded view, opens modal dialogs, and
 * keeps the hardware and gold-rate status strips up to date. A sidebar click passes its Tag string
 * to Navigate. Navigate then shows the dashboard panels, puts a newly built control into
 * embeddedHost, or opens a modal window. Each view switch also moves the highlight to the matching
 * nav button through SetActiveNav. Every two seconds a DispatcherTimer reads the shared
 * RfidReaderManager singleton and recolours the RFID, scale and overall indicators. The gold panel
 * reads the static rate on dlgDailyRates and listens to its static RatesUpdated event; the
 * Unloaded handler stops the timer and removes that listener.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Business.Data.Common;
using DevExpress.Xpf.Core;
using RfidJewellery.Core;
using RfidJewellery.Drivers;

namespace RfidJewellery.Views
{
    /// <summary>
    /// Code-behind for the Jewellery & RFID Console page (pgJewelleryConsole.xaml).
    /// Implements the sidebar navigation, dashboard workflow launcher grid,
    /// hardware status strips, and the embedded hardware console surfaces.
    /// </summary>
    public partial class pgJewelleryConsole : Page
    {
        // Live clock & hardware status refresh timer
        private DispatcherTimer _statusTimer;

        // Tracks the currently active sidebar nav button
        private Button _activeNavBtn;

        /// <summary>
        /// Builds the page, paints its first state, and wires the refresh timer and rate-change
        /// listener before showing the dashboard view.
        /// </summary>
        public pgJewelleryConsole()
        {
            // This must run first, because every named element used below (txtDateTime, status
            // dots, panels) is created by it.
            InitializeComponent();

            // System skin theme alignment: apply user preferred DevExpress active theme
            ThemeManager.SetThemeName(this, GlobalProperty.Instance.MyTheme);

            // Initial datetime & hardware states
            this.txtDateTime.Text = DateTime.Now.ToString("ddd, dd MMM yyyy  hh:mm tt");
            // These two calls fill the panels straight away, so they are not blank until the
            // timer's first tick two seconds later.
            UpdateGoldRateDisplay();
            UpdateHardwareStatus();

            // Dynamic event subscription: refresh rates display instantly when user saves daily rates.
            // The event is static, so the page subscribes only while it is shown.
            this.Loaded += (s, e) => dlgDailyRates.RatesUpdated += UpdateGoldRateDisplay;

            // Live timer: refresh clock and hardware states every 2 seconds
            this._statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            // DispatcherTimer ticks run on the UI thread, so the handler can write to controls
            // directly without dispatching.
            this._statusTimer.Tick += (s, e) =>
            {
                // The format shows the abbreviated weekday, day, month name, year and a 12-hour
                // time with AM/PM, separated by a double space.
                this.txtDateTime.Text = DateTime.Now.ToString("ddd, dd MMM yyyy  hh:mm tt");
                UpdateHardwareStatus();
            };
            // The timer starts in the constructor, and the Unloaded handler below is the only code
            // that stops it.
            this._statusTimer.Start();

            // Cleanup on unload
            this.Unloaded += (s, e) =>
            {
                // The null-conditional stop lets unload run even if the timer field was never
                // assigned.
                this._statusTimer?.Stop();
                // The event is static, so the handler must be removed here; otherwise the static
                // event keeps a reference to this page after it is unloaded.
                dlgDailyRates.RatesUpdated -= UpdateGoldRateDisplay;
            };

            // Default active view: Dashboard
            ShowDashboard();
        }

        // ==========================================================
        // HARDWARE STATUS UPDATER
        // ==========================================================
        private void UpdateHardwareStatus()
        {
            // Any exception from the driver queries or the UI writes is swallowed. The indicators
            // then keep their last values until a later tick succeeds.
            try
            {
                // -- 1. RFID Reader connectivity --
                var rfidManager = RfidReaderManager.Instance;
                // The reader counts as connected only if an active reader exists and its State is
                // exactly Connected; any other state shows as not connected.
                bool rfidConnected = rfidManager.ActiveReader != null && rfidManager.ActiveReader.State == ReaderConnectionState.Connected;

                // Green (34,197,94) is used for connected and red (239,68,68) for disconnected,
                // here and in the scale and system sections below.
                if (rfidConnected)
                {
                    dotRfidStatus.Fill = new SolidColorBrush(Color.FromRgb(34, 197, 94));
                    txtRfidStatus.Foreground = new SolidColorBrush(Color.FromRgb(34, 197, 94));
                    txtRfidStatus.Text = "  Connected";
                    // If Config or PortName is null, "COM3" is shown. If Config is null, the
                    // reader type inside the parentheses is empty.
                    lblRfidPortSub.Text = $"{rfidManager.Config?.PortName ?? "COM3"} — Active ({rfidManager.Config?.ReaderType})";
                }
                else
                {
                    dotRfidStatus.Fill = new SolidColorBrush(Color.FromRgb(239, 68, 68));
                    txtRfidStatus.Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68));
                    txtRfidStatus.Text = "  Not Connected";
                    lblRfidPortSub.Text = "No RFID hardware connected";
                }

                // -- 2. Scale connectivity --
                bool scaleConnected = rfidManager.ActiveScale != null && rfidManager.ActiveScale.IsConnected;

                if (scaleConnected)
                {
                    // The weight is read once, so the status strip and the header show the same
                    // value. F3 rounds to three decimals, for example 12.3456 becomes "12.346".
                    decimal w = rfidManager.ActiveScale.LastStableWeightGrams;
                    dotScaleStatus.Fill = new SolidColorBrush(Color.FromRgb(34, 197, 94));
                    txtScaleReading.Foreground = new SolidColorBrush(Color.FromRgb(34, 197, 94));
                    txtScaleReading.Text = $"  {w:F3} g (Online)";
                    // If the jewellery config or its fields are null, "COM" and 9600 baud are
                    // shown.
                    lblScalePortSub.Text = $"{rfidManager.JewelryConfig?.ScalePortName ?? "COM"} / {rfidManager.JewelryConfig?.ScaleBaudRate ?? 9600} baud";

                    // The header weight elements are null-checked so the rest of the update still
                    // runs if they are absent.
                    if (txtLiveWeight != null)
                    {
                        txtLiveWeight.Text = $"  {w:F3} g";
                        txtLiveWeight.Foreground = new SolidColorBrush(Color.FromRgb(34, 197, 94));
                    }
                    if (pnlHeaderWeight != null)
                    {
                        // An alpha of 21 out of 255 gives a faint green tint behind the header
                        // weight, not a solid fill.
                        pnlHeaderWeight.Background = new SolidColorBrush(Color.FromArgb(21, 34, 197, 94));
                    }
                }
                else
                {
                    // When the scale is offline, the zero reading is fixed text and is not read
                    // from the device.
                    dotScaleStatus.Fill = new SolidColorBrush(Color.FromRgb(239, 68, 68));
                    txtScaleReading.Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68));
                    txtScaleReading.Text = "  Offline (0.000 g)";
                    lblScalePortSub.Text = "Scale not connected";

                    if (txtLiveWeight != null)
                    {
                        txtLiveWeight.Text = "  Offline";
                        txtLiveWeight.Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68));
                    }
                    if (pnlHeaderWeight != null)
                    {
                        pnlHeaderWeight.Background = new SolidColorBrush(Color.FromArgb(21, 239, 68, 68));
                    }
                }

                // -- 3. System Online overall status indicator --
                if (dotSystemOnline != null && txtSystemOnline != null && pnlSystemStatus != null)
                {
                    // The system shows as online when at least one device is connected; it shows
                    // offline only when both the RFID reader and the scale are down.
                    if (rfidConnected || scaleConnected)
                    {
                        dotSystemOnline.Fill = new SolidColorBrush(Color.FromRgb(34, 197, 94));
                        txtSystemOnline.Foreground = new SolidColorBrush(Color.FromRgb(34, 197, 94));
                        txtSystemOnline.Text = "  Hardware Online";
                        pnlSystemStatus.Background = new SolidColorBrush(Color.FromArgb(21, 34, 197, 94));
                    }
                    else
                    {
                        dotSystemOnline.Fill = new SolidColorBrush(Color.FromRgb(239, 68, 68));
                        txtSystemOnline.Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68));
                        txtSystemOnline.Text = "  Hardware Offline";
                        pnlSystemStatus.Background = new SolidColorBrush(Color.FromArgb(21, 239, 68, 68));
                    }
                }
            }
            catch
            {
                // Fail-soft gracefully
            }
        }

        // ==========================================================
        // GOLD RATE UPDATER
        // ==========================================================
        private void UpdateGoldRateDisplay()
        {
            // If reading the rate fails, the exception is swallowed and the previous gold text
            // stays on screen.
            try
            {
                decimal gold22k = dlgDailyRates.CurrentGold22KRate;
                // The per-gram 22K rate is scaled to a 10 g price. For example, 6,500 per gram
                // gives 65,000, which N0 prints with group separators and no decimals, while the
                // sub-label keeps two decimals of the per-gram figure.
                decimal gold10g = gold22k * 10m;

                txtGoldRate.Text = $"₹ {gold10g:N0} /10g";
                lblGoldRateSub.Text = $"₹ {gold22k:N2} /g · Benchmark";
            }
            catch { }
        }

        // ==========================================================
        // NAV CLICK & ROUTING
        // ==========================================================
        private void NavBtn_Click(object sender, RoutedEventArgs e)
        {
            // A sender that is not a FrameworkElement, or that has no Tag, falls back to the
            // dashboard.
            var tag = (sender as FrameworkElement)?.Tag?.ToString() ?? "Dashboard";
            Navigate(tag);
        }

        private void Navigate(string tag)
        {
            // Several tags are aliases for the same view. Settings tags are passed through
            // unchanged so ShowSettings can choose its tab and title from them.
            switch (tag)
            {
                case "Dashboard":
                    ShowDashboard();
                    break;
                case "Tagging":
                case "TaggingWorkstation":
                    // Tagging, the Geiger locator, bullion rates and appraisal open as modal
                    // dialogs, so the current inline view stays behind them.
                    OpenDialog("TaggingWorkstation");
                    break;
                case "TrayAudit":
                    ShowInlineTrayAudit();
                    break;
                case "GeigerLocator":
                    OpenDialog("GeigerLocator");
                    break;
                case "ExitGate":
                    ShowInlineEasGate();
                    break;
                case "KarigarMetal":
                case "KarigarMetalReport":
                    ShowInlineKarigarMetal();
                    break;
                case "KarigarLabor":
                case "KarigarLaborReport":
                    ShowInlineKarigarLabor();
                    break;
                case "BullionRates":
                    OpenDialog("BullionRates");
                    break;
                case "Appraisal":
                case "AppraisalCertificate":
                    OpenDialog("AppraisalCertificate");
                    break;
                case "RfidSettings":
                case "ScaleSettings":
                case "AntiFraud":
                    ShowSettings(tag);
                    break;
                case "HelpManual":
                    OpenUserManual();
                    break;
                // An unknown tag shows the dashboard and does not raise an error.
                default:
                    ShowDashboard();
                    break;
            }
        }

        // ==========================================================
        // VIEW SWITCHERS
        // ==========================================================
        private void ShowDashboard()
        {
            // The dashboard is shown by changing visibility, not by replacing content, so
            // embeddedHost keeps its last Content while it is collapsed.
            if (scrollDashboard != null) scrollDashboard.Visibility = Visibility.Visible;
            if (pnlDashboard != null) pnlDashboard.Visibility = Visibility.Visible;
            if (embeddedHost != null) embeddedHost.Visibility = Visibility.Collapsed;

            txtPageTitle.Text = "Dashboard";
            txtPageSubtitle.Text = "Jewellery RFID & Precision Scale Overview";
            // SetActiveNav moves the active style from the previously highlighted button to this
            // one.
            SetActiveNav(btnNavDashboard);

            // Refresh system state counters
            UpdateHardwareStatus();
            // Both refreshes run each time the dashboard is shown, so it is current without
            // waiting for the next timer tick.
            UpdateGoldRateDisplay();
        }

        /// <summary>
        /// Hides the dashboard and puts a new metal-ledger control into the embedded host.
        /// </summary>
        private void ShowInlineKarigarMetal()
        {
            if (scrollDashboard != null) scrollDashboard.Visibility = Visibility.Collapsed;
            if (pnlDashboard != null) pnlDashboard.Visibility = Visibility.Collapsed;
            if (embeddedHost != null) embeddedHost.Visibility = Visibility.Visible;

            // A new control is built on every call, so any state in the previously embedded view
            // is discarded.
            embeddedHost.Content = new ucKarigarMetalReport();

            txtPageTitle.Text = "⚖️ Karigar Metal Issue & Wastage Ledger";
            txtPageSubtitle.Text = "Gold / Silver issue, return and melting loss reconciliation";
            SetActiveNav(btnNavKarigarMetal);
        }

        /// <summary>
        /// Hides the dashboard and puts a new labor-settlement control into the embedded host.
        /// </summary>
        private void ShowInlineKarigarLabor()
        {
            if (scrollDashboard != null) scrollDashboard.Visibility = Visibility.Collapsed;
            if (pnlDashboard != null) pnlDashboard.Visibility = Visibility.Collapsed;
            if (embeddedHost != null) embeddedHost.Visibility = Visibility.Visible;

            embeddedHost.Content = new ucKarigarLaborReport();

            txtPageTitle.Text = "💰 Karigar Labor & Making Settlement";
            txtPageSubtitle.Text = "Artisan making charges, advance drawings and net settlement";
            SetActiveNav(btnNavKarigarLabor);
        }

        /// <summary>
        /// Hides the dashboard and puts a new tray-audit control into the embedded host, so it runs
        /// inline rather than in the modal window OpenDialog offers for the same audit.
        /// </summary>
        private void ShowInlineTrayAudit()
        {
            if (scrollDashboard != null) scrollDashboard.Visibility = Visibility.Collapsed;
            if (pnlDashboard != null) pnlDashboard.Visibility = Visibility.Collapsed;
            if (embeddedHost != null) embeddedHost.Visibility = Visibility.Visible;

            embeddedHost.Content = new ucJewelryTrayAudit();

            txtPageTitle.Text = "⚡ Tray Vault Audit";
            txtPageSubtitle.Text = "10-second RFID sweep to verify 100% item presence across velvet display trays";
            SetActiveNav(btnNavTrayAudit);
        }

        /// <summary>
        /// Hides the dashboard and puts a new exit-gate monitor control into the embedded host.
        /// </summary>
        private void ShowInlineEasGate()
        {
            if (scrollDashboard != null) scrollDashboard.Visibility = Visibility.Collapsed;
            if (pnlDashboard != null) pnlDashboard.Visibility = Visibility.Collapsed;
            if (embeddedHost != null) embeddedHost.Visibility = Visibility.Visible;

            embeddedHost.Content = new ucEasGateMonitor();

            txtPageTitle.Text = "🚨 Exit Gate EAS Security Console";
            txtPageSubtitle.Text = "Real-time anti-theft monitoring — siren relay, CCTV trigger and alert acknowledgement";
            SetActiveNav(btnNavEasGate);
        }

        /// <summary>
        /// Shows a new settings control in the embedded host. The section tag chooses the starting
        /// tab, the title and the highlighted nav button.
        /// </summary>
        private void ShowSettings(string section)
        {
            if (scrollDashboard != null) scrollDashboard.Visibility = Visibility.Collapsed;
            if (pnlDashboard != null) pnlDashboard.Visibility = Visibility.Collapsed;
            if (embeddedHost != null) embeddedHost.Visibility = Visibility.Visible;

            // Load the settings control into the embedded host
            var settingsControl = new ucRfidSettings();
            // The control is set as content before the tab is chosen, because the tab can only be
            // selected once the control has loaded.
            embeddedHost.Content = settingsControl;

            // Set active tab after loading
            settingsControl.Loaded += (_, __) =>
            {
                // If the control's Content is not a TabControl, the cast gives null and the
                // default tab stays selected; any exception is ignored.
                try
                {
                    var tabCtrl = settingsControl.Content as System.Windows.Controls.TabControl;
                    if (tabCtrl != null)
                    {
                        // The mapping is: ScaleSettings goes to tab 1, AntiFraud to tab 2, and any
                        // other section, including RfidSettings, to tab 0.
                        tabCtrl.SelectedIndex = section == "ScaleSettings" ? 1 : section == "AntiFraud" ? 2 : 0;
                    }
                }
                catch { }
            };

            // The title uses the same three-way choice as the tab index, with RFID Reader Settings
            // as the fallback.
            txtPageTitle.Text = section == "ScaleSettings" ? "⚙️ Precision Scale Settings"
                              : section == "AntiFraud"     ? "🛡️ Anti-Fraud Rules"
                                                           : "📡 RFID Reader Settings";
            txtPageSubtitle.Text = "Hardware configuration & port settings";

            // The nav highlight follows the same section mapping, so the tab, title and active
            // button always match.
            if (section == "ScaleSettings") SetActiveNav(btnNavScaleSettings);
            else if (section == "AntiFraud") SetActiveNav(btnNavAntiFraud);
            else SetActiveNav(btnNavRfidSettings);
        }

        // ==========================================================
        // DIALOG LAUNCHER
        // ==========================================================
        private void OpenDialog(string action)
        {
            // Any exception thrown while building or showing a window is reported in a warning box
            // that names the action.
            try
            {
                // An action with no matching case does nothing.
                switch (action)
                {
                    case "TaggingWorkstation":
                        // ShowDialog blocks until the user closes the dialog, so this page does
                        // not react to input while it is open.
                        new dlgJewelryTagging().ShowDialog();
                        break;
                    case "TrayAudit":
                        ShowContentWindow("⚡ Tray Vault Audit", new ucJewelryTrayAudit(), 880, 620);
                        break;
                    case "BullionRates":
                        // Rate changes saved here reach the gold panel through the RatesUpdated
                        // subscription made in Loaded.
                        new dlgDailyRates().ShowDialog();
                        break;
                    case "AppraisalCertificate":
                        new dlgAppraisalCertificate().ShowDialog();
                        break;
                    case "ExitGate":
                        new dlgJewelryEasGate().ShowDialog();
                        break;
                    case "GeigerLocator":
                        new dlgGeigerLocator().ShowDialog();
                        break;
                    case "KarigarMetalReport":
                        ShowContentWindow("💍 Karigar Metal Issue & Wastage Ledger", new ucKarigarMetalReport(), 980, 640);
                        break;
                    case "KarigarLaborReport":
                        ShowContentWindow("💰 Karigar Labor & Making Settlement", new ucKarigarLaborReport(), 980, 640);
                        break;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Unable to open " + action + ":\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Wraps any UIElement in a plain Window of the given size and shows it modally; the call
        /// returns when that window closes.
        /// </summary>
        private static void ShowContentWindow(string title, UIElement content, double width, double height)
        {
            var win = new Window
            {
                Title = title,
                Width = width,
                Height = height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = content,
            };
            win.ShowDialog();
        }

        /// <summary>
        /// Dashboard tiles call the same launchers as the sidebar. Tagging, tray audit, rates,
        /// appraisal, locator and exit gate open as modal windows.
        /// </summary>
        private void BtnLaunchTagging_Click(object sender, RoutedEventArgs e) => OpenDialog("TaggingWorkstation");
        private void BtnLaunchTrayAudit_Click(object sender, RoutedEventArgs e) => OpenDialog("TrayAudit");
        private void BtnLaunchDailyRates_Click(object sender, RoutedEventArgs e) => OpenDialog("BullionRates");
        private void BtnLaunchAppraisal_Click(object sender, RoutedEventArgs e) => OpenDialog("AppraisalCertificate");
        private void BtnLaunchGeiger_Click(object sender, RoutedEventArgs e) => OpenDialog("GeigerLocator");
        private void BtnLaunchEasGate_Click(object sender, RoutedEventArgs e) => OpenDialog("ExitGate");
        /// <summary>
        /// The karigar tiles show their ledgers inline, as the sidebar does, and do not use the
        /// modal report windows in OpenDialog.
        /// </summary>
        private void BtnLaunchKarigarMetal_Click(object sender, RoutedEventArgs e) => ShowInlineKarigarMetal();
        private void BtnLaunchKarigarLabor_Click(object sender, RoutedEventArgs e) => ShowInlineKarigarLabor();

        /// <summary>
        /// The help button and the HelpManual nav tag both lead to OpenUserManual.
        /// </summary>
        private void BtnHelpManual_Click(object sender, RoutedEventArgs e) => OpenUserManual();

        /// <summary>
        /// Looks for the HTML manual in a fixed order of locations and opens the first one found
        /// with the shell's default handler.
        /// </summary>
        private void OpenUserManual()
        {
            try
            {
                // BaseDirectory is the folder the application was loaded from, so the deployment
                // path is relative to the installed executable.
                string basePath = AppDomain.CurrentDomain.BaseDirectory;
                // Attempt deployment subfolder path first
                string deployPath = System.IO.Path.Combine(basePath, "Plugin", "RfidJewellery", "Documents", "RfidJewellery_UserManual.html");

                // Attempt workspace development path fallback
                string devPath = @"D:\Software Developements\InventoryPlus\Source\Main\InventoryPlus\Plugin\RfidJewellery\Documents\RfidJewellery_UserManual.html";

                // The deployment path wins whenever it exists; the fixed fallback path is checked
                // only if the deployment file is missing.
                string pathToOpen = null;
                if (System.IO.File.Exists(deployPath)) pathToOpen = deployPath;
                else if (System.IO.File.Exists(devPath)) pathToOpen = devPath;

                // If neither file exists, nothing is launched and the user is told the expected
                // deployment location.
                if (pathToOpen != null)
                {
                    // UseShellExecute true makes the operating system open the .html file with its
                    // associated program; the path is not run as an executable.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = pathToOpen,
                        UseShellExecute = true
                    });
                }
                else
                {
                    // The message names only the deployment path, because that is where an
                    // installed copy is expected.
                    MessageBox.Show(
                        "User manual documentation file not found.\nExpected at:\n" + deployPath,
                        "Help Manual", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                // Errors raised while launching, such as having no associated handler, are
                // reported here instead of crashing the page.
                MessageBox.Show("Could not open user manual: " + ex.Message, "Help Manual", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ==========================================================
        // UI ACCENT UTILITIES
        // ==========================================================
        private void SetActiveNav(Button btn)
        {
            // Reset previous active state
            if (_activeNavBtn != null)
                _activeNavBtn.Style = (Style)this.Resources["NavItemStyle"];

            // The new button is stored even if it is null; in that case no button is highlighted
            // until the next call.
            _activeNavBtn = btn;

            // Apply glowing primary active style
            if (_activeNavBtn != null)
                _activeNavBtn.Style = (Style)this.Resources["NavItemActiveStyle"];
        }
    }
}
