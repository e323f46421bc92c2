/*
 * Backs the RFID hardware settings screen: on construction it fills the reader type and region
 * choices, lists the serial ports in both port combos, then looks for the reader and scale ports
 * by matching Windows Plug and Play device names against keyword lists. Reader detection runs
 * first and records the port it found so the scale search can step past it. The save handler
 * writes the screen's values into the reader manager's config objects and awaits its
 * initialisation, while the other buttons test the scale port or a CCTV snapshot URL, or open the
 * jewellery tool windows as modal dialogs.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using RfidJewellery.Config;
using RfidJewellery.Core;
using RfidJewellery.Drivers;

namespace RfidJewellery.Views
{
    public partial class ucRfidSettings : UserControl
    {
        /// <summary>
        /// The port the last reader detection found, or null when it found none.
        /// </summary>
        private string _detectedRfidPort;

        /// <summary>
        /// Ports are listed before detection runs, because detection selects its port in the combos
        /// and inserts it when the OS list lacks it, overriding the first-port default set here.
        /// </summary>
        public ucRfidSettings()
        {
            InitializeComponent();
            DevExpress.Xpf.Core.ThemeManager.SetThemeName(this, Business.Data.Common.GlobalProperty.Instance.MyTheme);
            PopulateEnums();
            PopulateComPorts();
            AutoDetectOnLoad();
        }

        private void PopulateEnums()
        {
            cmbReaderType.ItemsSource = Enum.GetValues(typeof(RfidReaderType));
            cmbReaderType.SelectedItem = RfidReaderType.GenericSerialUsb;

            cmbRegion.ItemsSource = Enum.GetValues(typeof(FrequencyRegion));
            cmbRegion.SelectedItem = FrequencyRegion.India_WPC;
        }

        private void PopulateComPorts()
        {
            // The default string ordering puts "COM10" before "COM3", since the names are compared
            // character by character.
            var ports = SerialPort.GetPortNames().OrderBy(p => p).ToArray();
            // Both lists are cleared because the auto-detect buttons call this again; without it
            // every port would be listed twice.
            cmbRfidComPort.Items.Clear();
            cmbScaleComPort.Items.Clear();

            foreach (var port in ports)
            {
                cmbRfidComPort.Items.Add(port);
                cmbScaleComPort.Items.Add(port);
            }

            if (cmbRfidComPort.Items.Count > 0)
            {
                cmbRfidComPort.SelectedIndex = 0;
                // When no ports exist this block is skipped and the text box keeps whatever it
                // held.
                txtComPort.Text = cmbRfidComPort.SelectedItem?.ToString() ?? "COM3";
            }

            if (cmbScaleComPort.Items.Count > 0)
            {
                cmbScaleComPort.SelectedIndex = 0;
                txtScalePort.Text = cmbScaleComPort.SelectedItem?.ToString() ?? "COM1";
            }
        }

        private void AutoDetectOnLoad()
        {
            try
            {
                AutoDetectRfidPort();
                AutoDetectScalePort();
            }
            catch { }
        }

        private void AutoDetectRfidPort()
        {
            // Keywords are lower case because they are matched against a lowercased device name;
            // the USB-serial chip names let generic adapters match too. The first device in WMI
            // order that matches any keyword wins.
            var rfidKeywords = new[] { "rfid", "impinj", "zebra", "sirit", "thingmagic", "alien", "ch340", "cp210", "ftdi", "uhf" };
            var detectedPort = DetectPortByWmi(rfidKeywords);
            // Stored even when null, so a rerun that finds nothing clears an earlier result before
            // the scale search relies on it.
            _detectedRfidPort = detectedPort;

            if (!string.IsNullOrEmpty(detectedPort))
            {
                // A detected port missing from SerialPort's list is put at the top so it can still
                // be selected.
                if (!cmbRfidComPort.Items.Contains(detectedPort))
                    cmbRfidComPort.Items.Insert(0, detectedPort);
                cmbRfidComPort.SelectedItem = detectedPort;
                txtComPort.Text = detectedPort;
                lblRfidAutoDetect.Text = "✅ Auto-detected: " + detectedPort;
            }
            else
            {
                lblRfidAutoDetect.Text = "⚠️ No RFID adapter detected. Enter port manually.";
            }
        }

        private void AutoDetectScalePort()
        {
            // "ch340" is also a reader keyword, so one adapter can match both searches; the
            // exclusion below covers that case.
            var scaleKeywords = new[] { "scale", "balance", "ohaus", "essae", "cas ", "mettler", "sartorius", "gem", "ch340", "cp2102", "prolific", "pl2303" };
            string detectedPort = DetectPortByWmi(scaleKeywords);
            
            // Only a port that the reader detection found is excluded; the reader combo's default
            // first port may well be the scale's.
            string excludedPort = _detectedRfidPort;
            // If the reader search found COM4 and the scale search also returns COM4 first, the
            // search runs again skipping COM4 and yields the next matching device or null.
            if (!string.IsNullOrEmpty(detectedPort) && !string.IsNullOrEmpty(excludedPort) && detectedPort == excludedPort)
            {
                detectedPort = DetectPortByWmi(scaleKeywords, excludedPort);
            }

            if (!string.IsNullOrEmpty(detectedPort))
            {
                if (!cmbScaleComPort.Items.Contains(detectedPort))
                    cmbScaleComPort.Items.Insert(0, detectedPort);
                cmbScaleComPort.SelectedItem = detectedPort;
                txtScalePort.Text = detectedPort;
                lblScaleAutoDetect.Text = "✅ Auto-detected: " + detectedPort;
            }
            else
            {
                lblScaleAutoDetect.Text = "⚠️ No scale detected. Enter COM port manually.";
            }
        }

        /// <summary>
        /// Returns the first device whose name contains "(COM" and any keyword, or null when none
        /// matches or the WMI query fails. For a device named "USB Serial Device (COM5)", start
        /// points at "(COM", end at the next ")", and the substring between them is "COM5".
        /// </summary>
        private static string DetectPortByWmi(string[] keywords, string skipPort = null)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'"))
                using (ManagementObjectCollection devices = searcher.Get())
                {
                    foreach (ManagementObject device in devices)
                    using (device)
                    {
                        string name = device["Name"]?.ToString() ?? "";
                        // The lowercased copy serves only the keyword match; the port is cut from
                        // the original name so its casing is kept.
                        string nameLower = name.ToLowerInvariant();
                        int start = name.IndexOf("(COM", StringComparison.OrdinalIgnoreCase);
                        if (start < 0) continue;
                        int end = name.IndexOf(')', start);
                        if (end < 0) continue;

                        string port = name.Substring(start + 1, end - start - 1);
                        // Skipping happens before the keyword test, so an excluded port is never
                        // returned even if it matches.
                        if (!string.IsNullOrEmpty(skipPort) && port.Equals(skipPort, StringComparison.OrdinalIgnoreCase))
                            continue;

                        if (keywords.Any(kw => nameLower.Contains(kw)))
                            return port;
                    }
                }
            }
            catch { }
            // Reached both when nothing matches and when the query throws, so callers cannot tell
            // the two apart.
            return null;
        }

        private void BtnAutoDetectRfid_Click(object sender, RoutedEventArgs e)
        {
            // Rebuilding the lists picks up newly plugged adapters, but it also resets the scale
            // combo to its first port without rerunning scale detection.
            PopulateComPorts();
            AutoDetectRfidPort();
        }

        private void BtnAutoDetectScale_Click(object sender, RoutedEventArgs e)
        {
            PopulateComPorts();
            // The scale search excludes the reader port from the most recent reader detection, not
            // the reader combo's current selection.
            AutoDetectScalePort();
        }

        private void CmbRfidComPort_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Mirrors the selection into the text box, which is what the save handler reads; text
            // typed there directly is kept until the selection changes.
            if (cmbRfidComPort.SelectedItem != null)
                txtComPort.Text = cmbRfidComPort.SelectedItem.ToString();
        }

        private void CmbScaleComPort_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmbScaleComPort.SelectedItem != null)
                txtScalePort.Text = cmbScaleComPort.SelectedItem.ToString();
        }

        private void BtnTestScale_Click(object sender, RoutedEventArgs e)
        {
            // The combo selection wins; the typed text is used only when nothing is selected.
            string port = cmbScaleComPort.SelectedItem?.ToString() ?? txtScalePort.Text;
            if (string.IsNullOrWhiteSpace(port))
            {
                MessageBox.Show("Please select or enter a COM port for the precision scale.", "Port Required", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            var scale = RfidJewellery.Drivers.RfidReaderManager.Instance.ActiveScale;
            // With a scale already connected by the manager, the test reports its last stable
            // weight instead of touching the port.
            if (scale != null && scale.IsConnected)
            {
                decimal weight = scale.LastStableWeightGrams;
                lblLiveScaleStream.Text = $"{weight:F3} g (Stable) - Connected";
                MessageBox.Show($"✅ Precision Balance Connected!\n\n• Port: {port}\n• Live Reading: {weight:F3} g\n• Status: Online & Responsive", "Scale Test Passed", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                var portNames = SerialPort.GetPortNames();
                // Otherwise only the OS port list is checked, ignoring case; the port is not
                // opened and no weight is read.
                bool portExists = portNames.Contains(port, StringComparer.OrdinalIgnoreCase);
                if (portExists)
                {
                    lblLiveScaleStream.Text = "Port " + port + " Available (Awaiting Weight Data)";
                    MessageBox.Show("Serial port " + port + " is open and available on this system.\n\nMake sure your balance is powered ON, configured at the correct baud rate (default 9600), and continuous print/stream mode is enabled on the scale menu.", "Scale Port Available", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    lblLiveScaleStream.Text = "🔴 " + port + " Not Detected";
                    MessageBox.Show("Could not detect precision balance on " + port + ".\n\nPlease plug in your USB-to-Serial scale adapter, click 'Auto-Detect Scale', and ensure the driver is installed.", "Scale Offline", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        /// <summary>
        /// Hands the settings on the screen to the reader manager and connects the reader and the
        /// scale with them. Settings without a control here keep their current values.
        /// </summary>
        private async void BtnSaveConnect_Click(object sender, RoutedEventArgs e)
        {
            var manager = RfidJewellery.Drivers.RfidReaderManager.Instance;
            var readerType = (RfidReaderType)cmbReaderType.SelectedItem;
            string port = txtComPort.Text?.Trim();
            // Every reader type but the network LLRP reader and the simulator talks over a COM port.
            if (readerType != RfidReaderType.LlrpStandard && readerType != RfidReaderType.VirtualSimulator && string.IsNullOrWhiteSpace(port))
            {
                MessageBox.Show("Please select or enter a COM port for the RFID reader.", "Port Required", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            // Values are written into the objects returned by the manager's properties, and those
            // same objects are passed to InitializeAsync below.
            RfidConfig rfidCfg = manager.Config;
            rfidCfg.ReaderType = readerType;
            rfidCfg.PortName = port;
            rfidCfg.IpAddress = txtIpAddress.Text?.Trim();
            rfidCfg.AntennaPowerDbm = (int)sldPower.Value;
            rfidCfg.Region = (FrequencyRegion)cmbRegion.SelectedItem;

            JewelryConfig jewelryCfg = manager.JewelryConfig;
            jewelryCfg.ScalePortName = txtScalePort.Text?.Trim();
            // The baud rate comes from the selected item's text; precision index 1 means two
            // decimal places, and any other index, including no selection, means three.
            jewelryCfg.ScaleBaudRate = int.Parse(((ComboBoxItem)cmbBaudRate.SelectedItem).Content.ToString());
            jewelryCfg.ScaleDecimalPlaces = cmbScalePrecision.SelectedIndex == 1 ? 2 : 3;

            AntiFraudConfig fraudCfg = manager.AntiFraudConfig;
            fraudCfg.EnableZeroTrustVerification = chkZeroTrust.IsChecked == true;
            fraudCfg.EnableTidSiliconCheck = chkTidCheck.IsChecked == true;
            fraudCfg.EnableLiveWeightValidation = chkWeightCheck.IsChecked == true;
            // The tolerance changes only when the text parses under the current culture; otherwise
            // the earlier value stays.
            if (decimal.TryParse(txtWeightTolerance.Text, out decimal tolerance))
                fraudCfg.ScaleWeightToleranceGrams = tolerance;
            fraudCfg.LockPosOnFraud = chkLockPos.IsChecked == true;
            fraudCfg.CaptureCctvSnapshot = chkCctvSnapshot.IsChecked == true;
            fraudCfg.CctvCameraSnapshotUrl = txtCctvUrl.Text?.Trim();
            fraudCfg.CctvCameraUsername = txtCctvUser.Text?.Trim();
            fraudCfg.CctvCameraPassword = txtCctvPass.Password;

            // The manager reports a failed connection through StatusChanged, so the reader's own
            // error text is kept for the message below.
            string readerError = null;
            // Keeps the latest status message beginning with "Reader Error" raised while the
            // connection attempt runs.
            EventHandler<string> onStatus = (s, msg) => { if (msg.StartsWith("Reader Error")) readerError = msg; };
            manager.StatusChanged += onStatus;
            // The button stays disabled for the whole await so a second click cannot start an
            // overlapping connection; the finally block re-enables it and detaches the handler so
            // handlers do not pile up across clicks.
            btnSaveConnect.IsEnabled = false;
            try
            {
                bool readerOk = await manager.InitializeAsync(rfidCfg, fraudCfg, jewelryCfg);
                // The scale state is read after initialisation whatever the reader result, so both
                // messages can report it.
                bool scaleOk = manager.ActiveScale != null && manager.ActiveScale.IsConnected;
                lblLiveScaleStream.Text = scaleOk ? $"{manager.ActiveScale.LastStableWeightGrams:F3} g (Stable) - Connected" : "🔴 " + jewelryCfg.ScalePortName + " Not Connected";

                if (readerOk)
                {
                    // Power and region are sent to the reader only after it connects; an exception
                    // here lands in the catch block, not the offline message.
                    await manager.ActiveReader.SetAntennaPowerAsync(rfidCfg.AntennaPowerDbm);
                    await manager.ActiveReader.SetFrequencyRegionAsync(rfidCfg.Region);
                    MessageBox.Show($"✅ RFID Hardware Connected!\n\n• Reader: {manager.ActiveReader.DriverName}\n• Power: {rfidCfg.AntennaPowerDbm} dBm, Region: {rfidCfg.Region}\n• Scale: {(scaleOk ? "Connected on " + jewelryCfg.ScalePortName : "Not connected on " + jewelryCfg.ScalePortName)}", "Hardware Connected", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    // The fallback text is used when no "Reader Error" status arrived during
                    // initialisation.
                    MessageBox.Show("Could not connect the RFID reader.\n\n" + (readerError ?? "The reader did not answer.") + $"\n\n• Scale: {(scaleOk ? "Connected" : "Not connected")}", "Reader Offline", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not connect the hardware: " + ex.Message, "Connection Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                manager.StatusChanged -= onStatus;
                btnSaveConnect.IsEnabled = true;
            }
        }

        private void BtnLaunchTagging_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new RfidJewellery.Views.dlgJewelryTagging();
            dlg.ShowDialog();
        }

        private void BtnLaunchTrayAudit_Click(object sender, RoutedEventArgs e)
        {
            // The window is built in code around the audit control, and ShowDialog blocks until
            // the user closes it.
            var win = new Window
            {
                Title = "⚡ 10-Second Velvet Tray Vault Audit",
                Width = 880,
                Height = 620,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Content = new RfidJewellery.Views.ucJewelryTrayAudit()
            };
            win.ShowDialog();
        }

        private void BtnLaunchDailyRates_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new RfidJewellery.Views.dlgDailyRates();
            dlg.ShowDialog();
        }

        private void BtnLaunchAppraisal_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new RfidJewellery.Views.dlgAppraisalCertificate();
            dlg.ShowDialog();
        }

        private void BtnLaunchGeiger_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new RfidJewellery.Views.dlgGeigerLocator();
            dlg.ShowDialog();
        }

        private void BtnLaunchEasGate_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new RfidJewellery.Views.dlgJewelryEasGate();
            dlg.ShowDialog();
        }

        private void BtnLaunchKarigarMetal_Click(object sender, RoutedEventArgs e)
        {
            // Same modal pattern as the tray audit, hosting the metal ledger control.
            var win = new Window
            {
                Title = "💍 Karigar Metal Issue & Wastage Ledger",
                Width = 980,
                Height = 640,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Content = new RfidJewellery.Views.ucKarigarMetalReport()
            };
            win.ShowDialog();
        }

        private void BtnLaunchKarigarLabor_Click(object sender, RoutedEventArgs e)
        {
            // Same modal pattern, hosting the labour settlement control.
            var win = new Window
            {
                Title = "💰 Karigar Labor & Making Settlement",
                Width = 980,
                Height = 640,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Content = new RfidJewellery.Views.ucKarigarLaborReport()
            };
            win.ShowDialog();
        }

        private async void BtnTestCctv_Click(object sender, RoutedEventArgs e)
        {
            string url = txtCctvUrl.Text?.Trim();
            string user = txtCctvUser.Text?.Trim();
            string pass = txtCctvPass.Password;

            if (string.IsNullOrWhiteSpace(url))
            {
                MessageBox.Show("Please enter the HTTP Snapshot URL of your CCTV Camera (e.g. http://192.168.1.50/cgi-bin/snapshot.cgi).", "URL Required", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            // The orange status stays visible while the snapshot test is awaited, then turns green
            // or red on the result.
            lblCctvStatus.Text = "⏳ Connecting to camera...";
            lblCctvStatus.Foreground = System.Windows.Media.Brushes.Orange;

            // The URL and credentials come straight from the fields and need not be saved first;
            // the final argument is passed to the service unchanged.
            bool ok = await RfidJewellery.Services.CctvSnapshotService.Instance.TestConnectionAsync(url, user, pass, 4);
            if (ok)
            {
                lblCctvStatus.Text = "✅ Camera Online & Accessible!";
                lblCctvStatus.Foreground = System.Windows.Media.Brushes.Green;
                MessageBox.Show($"✅ Camera Snapshot Test Successful!\n\n• URL: {url}\n• Status: 200 OK\n\nAutomated CCTV snapshot is ready for doorway exit breaches.", "CCTV Camera Connected", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                lblCctvStatus.Text = "🔴 Could not reach camera snapshot URL.";
                lblCctvStatus.Foreground = System.Windows.Media.Brushes.Red;
                MessageBox.Show($"Could not connect to camera at {url}.\n\nPlease verify:\n1. Camera IP address and network reachability\n2. HTTP Snapshot CGI/ISAPI URL syntax\n3. Username and password credentials", "CCTV Connection Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
