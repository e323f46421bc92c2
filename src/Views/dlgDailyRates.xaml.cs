/*
 * Keeps a process-wide set of metal and diamond rates, shows one editable rate row per jewellery
 * group, and pushes the chosen rates into the database. The rates live in static properties that
 * are loaded from a small JSON file when the type is first used and again whenever a dialog opens.
 * Opening the dialog fills GroupRates from the Item_groups table, or from built-in rows when the
 * table yields none. Refresh overwrites the rows and the static rates from one BullionRateService
 * call, and a live result starts a one-minute lock shared by all dialogs. Broadcast copies the row
 * rates back into the statics, saves the file, rewrites group, item and unsold stock prices, and
 * raises RatesUpdated.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Threading;
using Business.Data;
using Business.Data.Common;
using Dapper;
using DevExpress.Xpf.Core;
using RfidJewellery.Services;

namespace RfidJewellery.Views
{
    public partial class dlgDailyRates : ThemedWindow
    {
        /// <summary>
        /// Bound to lstGroupRates in the constructor. LoadDynamicGroupsFromDatabase fills it,
        /// BtnRefresh_Click edits its rows in place, and BtnBroadcast_Click reads it back, so all
        /// three steps work on the same row objects.
        /// </summary>
        public ObservableCollection<JewelleryGroupRateModel> GroupRates { get; } =
            new ObservableCollection<JewelleryGroupRateModel>();

        // ----------- Persistence & State -----------
        private static readonly string RatesFilePath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "InventoryPlus", "JewelleryRates.json");

        /// <summary>
        /// These rates are static, so every dialog and every subscriber of RatesUpdated sees the
        /// same values. The literals here hold only until LoadPersistedRates or a fetch replaces
        /// them.
        /// </summary>
        public static decimal CurrentGold24KRate { get; set; } = 7450.00m;
        public static decimal CurrentGold22KRate { get; set; } = 6850.00m;
        public static decimal CurrentGold18KRate { get; set; } = 5600.00m;
        public static decimal CurrentSilverRate { get; set; } = 88.00m;
        public static decimal CurrentPlatinumRate { get; set; } = 3250.00m;
        public static decimal CurrentDiamondRate { get; set; } = 65000.00m;
        /// <summary>
        /// In this file only BtnBroadcast_Click sets this. The property itself is not saved: the
        /// file's LastUpdated entry is written from the clock and never read back.
        /// </summary>
        public static DateTime LastUpdated { get; set; } = DateTime.Now;

        /// <summary>
        /// Raised by BtnBroadcast_Click once the statics are set and saved, even when the database
        /// update then fails.
        /// </summary>
        public static event Action RatesUpdated;

        // ----------- Rate-limit cooldown -----------
        // A successful live fetch sets this timestamp.
        // The refresh button is disabled for CooldownSeconds after the last call.
        private static DateTime _lastFetchTime = DateTime.MinValue;
        /// <summary>
        /// Used both to lock the button after a live fetch and to work out the remaining wait from
        /// _lastFetchTime.
        /// </summary>
        private const int CooldownSeconds = 60;
        /// <summary>
        /// Each dialog has its own timer, while _lastFetchTime is static, so a dialog opened during
        /// the cooldown builds a timer from the seconds still left.
        /// </summary>
        private DispatcherTimer _cooldownTimer;

        /// <summary>
        /// Static initializers, including RatesFilePath and the default rates, run before this
        /// body. The path is therefore set, and the file's values land on top of the defaults
        /// before any static member is used.
        /// </summary>
        static dlgDailyRates()
        {
            LoadPersistedRates();
        }

        public static void LoadPersistedRates()
        {
            // A missing file, a read error or a bad parse leaves the rates already set, because
            // every failure is swallowed.
            try
            {
                if (System.IO.File.Exists(RatesFilePath))
                {
                    string json = System.IO.File.ReadAllText(RatesFilePath);
                    var parsed = ParseRatesJson(json);
                    if (parsed != null)
                    {
                        // A key replaces a rate only when it is present with a positive value; a
                        // zero or absent entry keeps the current rate. The dictionary's comparer
                        // makes key matching case-insensitive.
                        if (parsed.TryGetValue("Gold24K", out var v1) && v1 > 0) CurrentGold24KRate = v1;
                        if (parsed.TryGetValue("Gold22K", out var v2) && v2 > 0) CurrentGold22KRate = v2;
                        if (parsed.TryGetValue("Gold18K", out var v3) && v3 > 0) CurrentGold18KRate = v3;
                        if (parsed.TryGetValue("Silver", out var v4) && v4 > 0) CurrentSilverRate = v4;
                        if (parsed.TryGetValue("Platinum", out var v5) && v5 > 0) CurrentPlatinumRate = v5;
                        if (parsed.TryGetValue("Diamond", out var v6) && v6 > 0) CurrentDiamondRate = v6;
                    }
                }
            }
            catch { }
        }

        public static void SavePersistedRates()
        {
            try
            {
                string dir = System.IO.Path.GetDirectoryName(RatesFilePath);
                if (!System.IO.Directory.Exists(dir))
                    System.IO.Directory.CreateDirectory(dir);

                // Numbers use the invariant culture so the decimal point is always '.', the only
                // separator ParseRatesJson's pattern accepts. Under a comma culture a value
                // written as 7450,5 would be read back as 7450.
                string json = "{\n" +
                    $"  \"Gold24K\": {CurrentGold24KRate.ToString(System.Globalization.CultureInfo.InvariantCulture)},\n" +
                    $"  \"Gold22K\": {CurrentGold22KRate.ToString(System.Globalization.CultureInfo.InvariantCulture)},\n" +
                    $"  \"Gold18K\": {CurrentGold18KRate.ToString(System.Globalization.CultureInfo.InvariantCulture)},\n" +
                    $"  \"Silver\": {CurrentSilverRate.ToString(System.Globalization.CultureInfo.InvariantCulture)},\n" +
                    $"  \"Platinum\": {CurrentPlatinumRate.ToString(System.Globalization.CultureInfo.InvariantCulture)},\n" +
                    $"  \"Diamond\": {CurrentDiamondRate.ToString(System.Globalization.CultureInfo.InvariantCulture)},\n" +
                    $"  \"LastUpdated\": \"{DateTime.Now:O}\"\n" +
                    "}";
                // Overwrites the whole file each time. The LastUpdated value is quoted, so the
                // load pattern skips it.
                System.IO.File.WriteAllText(RatesFilePath, json);
            }
            catch { }
        }

        /// <summary>
        /// Reads the text with a regex, not a JSON parser: each "name": number pair becomes an
        /// entry, so {"Gold22K": 6850.00} yields Gold22K = 6850.00. Quoted values and negative
        /// numbers do not match and are skipped. The result is never null, just empty when nothing
        /// matches.
        /// </summary>
        private static Dictionary<string, decimal> ParseRatesJson(string json)
        {
            var dict = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            var matches = System.Text.RegularExpressions.Regex.Matches(json, @"""(\w+)""\s*:\s*([0-9\.]+)");
            foreach (System.Text.RegularExpressions.Match m in matches)
            {
                // A match such as 1.2.3 passes the pattern but fails TryParse, so it is dropped.
                if (decimal.TryParse(m.Groups[2].Value, System.Globalization.NumberStyles.Any, 
                    System.Globalization.CultureInfo.InvariantCulture, out decimal val))
                {
                    // Assignment is used instead of Add, so a repeated key keeps its last value
                    // rather than throwing.
                    dict[m.Groups[1].Value] = val;
                }
            }
            return dict;
        }

        public dlgDailyRates()
        {
            InitializeComponent();
            ThemeManager.SetThemeName(this, GlobalProperty.Instance.MyTheme);

            // Load persisted rates
            LoadPersistedRates();

            // The list is bound before the load, so the ObservableCollection pushes each added row
            // to it.
            lstGroupRates.ItemsSource = GroupRates;

            // Dynamically load ALL active jewellery groups from the database!
            LoadDynamicGroupsFromDatabase();

            // The cooldown timestamp is static. A dialog reopened within a minute of a live fetch
            // therefore starts with the button locked for the seconds left.
            RefreshCooldownState();
        }

        private void LoadDynamicGroupsFromDatabase()
        {
            try
            {
                // Clearing first makes a repeat call replace the rows instead of appending to
                // them.
                GroupRates.Clear();
                using (var conn = DBHelper.Instance.GetNewConnection())
                {
                    // Id 1 and deleted groups are left out. Rows come in Id order, which is also
                    // the order the broadcast writes them.
                    var groups = conn.Query<Item_groups>(
                        "SELECT * FROM Item_groups WHERE is_deleted = 0 AND Id > 1 ORDER BY Id"
                    ).ToList();

                    if (groups != null && groups.Count > 0)
                    {
                        foreach (var g in groups)
                        {
                            string icon = GetIconForGroup(g.group_name);
                            // A stored last_updated_price, written by an earlier broadcast, takes
                            // priority over the name-based defaults below; null counts as 0.
                            decimal rate = g.last_updated_price ?? 0m;

                            // If no persisted rate, assign from static memory or defaults
                            if (rate <= 0)
                            {
                                string name = g.group_name;
                                // The tests run in this order and the first hit wins. "Silver 999"
                                // skips the 24K test because it contains Silver, so it gets the
                                // silver rate. 14K is derived from 24K: 7450 × 14 / 24 =
                                // 4345.8333, rounded to 4345.83. A name that matches nothing keeps
                                // 0 and shows as 0.00.
                                if (name.IndexOf("24K", StringComparison.OrdinalIgnoreCase) >= 0 || (name.Contains("999") && name.IndexOf("Silver", StringComparison.OrdinalIgnoreCase) < 0))
                                    rate = CurrentGold24KRate;
                                else if (name.IndexOf("22K", StringComparison.OrdinalIgnoreCase) >= 0 || name.Contains("916"))
                                    rate = CurrentGold22KRate;
                                else if (name.IndexOf("18K", StringComparison.OrdinalIgnoreCase) >= 0 || name.Contains("750"))
                                    rate = CurrentGold18KRate;
                                else if (name.IndexOf("14K", StringComparison.OrdinalIgnoreCase) >= 0 || name.Contains("585"))
                                    rate = Math.Round(CurrentGold24KRate * 14m / 24m, 2);
                                else if (name.IndexOf("Silver", StringComparison.OrdinalIgnoreCase) >= 0 || name.Contains("925"))
                                    rate = CurrentSilverRate;
                                else if (name.IndexOf("Platinum", StringComparison.OrdinalIgnoreCase) >= 0 || name.Contains("950"))
                                    rate = CurrentPlatinumRate;
                                else if (name.IndexOf("Diamond", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("Solitaire", StringComparison.OrdinalIgnoreCase) >= 0)
                                    rate = CurrentDiamondRate;
                                else if (name.IndexOf("Gemstone", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("Pearl", StringComparison.OrdinalIgnoreCase) >= 0)
                                    rate = 1200.00m;
                            }

                            // RateText uses the current culture's N2 pattern; in an English
                            // culture 6850 becomes 6,850.00. A blank packing label shows as Gm.
                            GroupRates.Add(new JewelleryGroupRateModel
                            {
                                Id = g.Id,
                                GroupName = g.group_name,
                                Classification = g.classification,
                                PackingLabel = string.IsNullOrWhiteSpace(g.packing_label) ? "Gm" : g.packing_label,
                                Icon = icon,
                                RateText = rate > 0 ? rate.ToString("N2") : "0.00"
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // No default rows stand in for groups that could not be read, so a broadcast
                // never writes rates onto group Ids that are not these groups.
                MessageBox.Show("Could not load the jewellery groups: " + ex.Message, "Database Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // If database is empty or groups are zero, fallback to default 7 groups!
            if (GroupRates.Count == 0)
            {
                // Reached only when the query succeeded but returned no groups. On broadcast,
                // UpdateDatabaseItemRates uses these Ids as real Item_groups Ids.
                GroupRates.Add(new JewelleryGroupRateModel { Id = 2, GroupName = "Gold 24K (999)", Classification = "24K Pure Gold Bullion & Coins", PackingLabel = "Gold 24K", Icon = "🥇", RateText = CurrentGold24KRate.ToString("N2") });
                GroupRates.Add(new JewelleryGroupRateModel { Id = 3, GroupName = "Gold 22K (916)", Classification = "22K Hallmark Gold Ornaments", PackingLabel = "Gold 22K", Icon = "⚜️", RateText = CurrentGold22KRate.ToString("N2") });
                GroupRates.Add(new JewelleryGroupRateModel { Id = 4, GroupName = "Gold 18K (750)", Classification = "18K Diamond Studded Gold", PackingLabel = "Gold 18K", Icon = "✨", RateText = CurrentGold18KRate.ToString("N2") });
                // Same 14K derivation as above: 24K × 14 / 24, rounded to two decimals.
                GroupRates.Add(new JewelleryGroupRateModel { Id = 5, GroupName = "Gold 14K (585)", Classification = "14K Lightweight Daily Wear", PackingLabel = "Gold 14K", Icon = "🎗️", RateText = Math.Round(CurrentGold24KRate * 14m / 24m, 2).ToString("N2") });
                GroupRates.Add(new JewelleryGroupRateModel { Id = 6, GroupName = "Silver (925)", Classification = "925 Sterling Silver Articles", PackingLabel = "Silver 925", Icon = "🥈", RateText = CurrentSilverRate.ToString("N2") });
                GroupRates.Add(new JewelleryGroupRateModel { Id = 7, GroupName = "Diamond & Solitaires", Classification = "Certified Diamonds & Solitaires", PackingLabel = "Diamond", Icon = "💎", RateText = CurrentDiamondRate.ToString("N2") });
                GroupRates.Add(new JewelleryGroupRateModel { Id = 8, GroupName = "Platinum (950)", Classification = "950 Platinum Jewelry & Bands", PackingLabel = "Platinum 950", Icon = "💍", RateText = CurrentPlatinumRate.ToString("N2") });
            }
        }

        /// <summary>
        /// Applies the same ordered name tests as the default rates, so a row's icon and its
        /// fallback rate come from the same branch. Gemstone and Pearl get their own icon; anything
        /// else, or a null or empty name, gets the ring.
        /// </summary>
        private static string GetIconForGroup(string name)
        {
            if (string.IsNullOrEmpty(name)) return "💍";
            if (name.IndexOf("24K", StringComparison.OrdinalIgnoreCase) >= 0 || (name.Contains("999") && name.IndexOf("Silver", StringComparison.OrdinalIgnoreCase) < 0)) return "🥇";
            if (name.IndexOf("22K", StringComparison.OrdinalIgnoreCase) >= 0 || name.Contains("916")) return "⚜️";
            if (name.IndexOf("18K", StringComparison.OrdinalIgnoreCase) >= 0 || name.Contains("750")) return "✨";
            if (name.IndexOf("14K", StringComparison.OrdinalIgnoreCase) >= 0 || name.Contains("585")) return "🎗️";
            if (name.IndexOf("Silver", StringComparison.OrdinalIgnoreCase) >= 0 || name.Contains("925")) return "🥈";
            if (name.IndexOf("Platinum", StringComparison.OrdinalIgnoreCase) >= 0 || name.Contains("950")) return "💍";
            if (name.IndexOf("Diamond", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("Solitaire", StringComparison.OrdinalIgnoreCase) >= 0) return "💎";
            if (name.IndexOf("Gemstone", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("Pearl", StringComparison.OrdinalIgnoreCase) >= 0) return "🔮";
            return "💍";
        }

        private void RefreshCooldownState()
        {
            int remaining = RemainingCooldownSeconds();
            if (remaining > 0)
                StartCooldownTimer(remaining);
        }

        /// <summary>
        /// Whole seconds left in the shared lock. With 12.7 s elapsed the cast gives 12 and the
        /// result is 48. The result is never negative.
        /// </summary>
        private int RemainingCooldownSeconds()
        {
            double elapsed = (DateTime.Now - _lastFetchTime).TotalSeconds;
            int remaining = CooldownSeconds - (int)elapsed;
            return remaining > 0 ? remaining : 0;
        }

        /// <summary>
        /// Disables the button and counts down once a second on the UI thread. The previous timer
        /// is stopped first, so two timers never both tick and re-enable the button at different
        /// moments.
        /// </summary>
        private void StartCooldownTimer(int secondsLeft)
        {
            int countdown = secondsLeft;
            btnRefresh.IsEnabled = false;
            btnRefresh.Content = $"⏱ Wait {countdown}s";

            _cooldownTimer?.Stop();
            _cooldownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _cooldownTimer.Tick += (_, __) =>
            {
                // The lambda captures the local countdown, so each new timer starts from its own
                // value. Starting from 60, the label reads 59 after the first tick and the button
                // comes back after the 60th.
                countdown--;
                if (countdown <= 0)
                {
                    _cooldownTimer.Stop();
                    btnRefresh.IsEnabled = true;
                    btnRefresh.Content = "🔄 Refresh Live Market";
                }
                else
                {
                    btnRefresh.Content = $"⏱ Wait {countdown}s";
                }
            };
            _cooldownTimer.Start();
        }

        // ----------- Refresh: one live feed call (BullionRateService) ---------
        private async void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            // 1-minute cooldown (resets on program restart)
            int remaining = RemainingCooldownSeconds();
            // A click during the lock only changes the status text and leaves the button as it is.
            if (remaining > 0)
            {
                lblFeedStatus.Text = $"⏱  Rate limited — please wait {remaining}s before fetching again.";
                return;
            }

            // The button stays disabled for the whole await, so a second click cannot start a
            // parallel fetch. The finally block decides whether it comes back.
            btnRefresh.IsEnabled = false;
            btnRefresh.Content = "⏳ Fetching…";
            lblFeedStatus.Text = "🌐 Connecting to Yahoo Finance (COMEX GC=F / SI=F / PL=F) + Frankfurter USD/INR…";

            try
            {
                var svc = new BullionRateService(null);
                // The result is used whether or not IsLiveOnline is set. Its rates replace the
                // statics and row texts below, and nothing reaches the file until Broadcast.
                var r = await svc.FetchMorningRatesAsync();

                // Update parsed decimal/string fields for each jewellery group model by matching names
                CurrentGold24KRate = r.Gold24KRate;
                CurrentGold22KRate = r.Gold22KRate;
                CurrentGold18KRate = r.Gold18KRate;
                CurrentSilverRate = r.SilverRate;
                CurrentPlatinumRate = r.PlatinumRate;
                CurrentDiamondRate = r.DiamondRate;

                // Same ordered name tests as LoadDynamicGroupsFromDatabase, except that Gemstone,
                // Pearl and unmatched rows keep their current text. 14K rows are derived from the
                // fetched 24K rate.
                foreach (var g in GroupRates)
                {
                    if (g.GroupName.IndexOf("24K", StringComparison.OrdinalIgnoreCase) >= 0 || (g.GroupName.Contains("999") && g.GroupName.IndexOf("Silver", StringComparison.OrdinalIgnoreCase) < 0))
                        g.RateText = r.Gold24KRate.ToString("N2");
                    else if (g.GroupName.IndexOf("22K", StringComparison.OrdinalIgnoreCase) >= 0 || g.GroupName.Contains("916"))
                        g.RateText = r.Gold22KRate.ToString("N2");
                    else if (g.GroupName.IndexOf("18K", StringComparison.OrdinalIgnoreCase) >= 0 || g.GroupName.Contains("750"))
                        g.RateText = r.Gold18KRate.ToString("N2");
                    else if (g.GroupName.IndexOf("14K", StringComparison.OrdinalIgnoreCase) >= 0 || g.GroupName.Contains("585"))
                        g.RateText = Math.Round(r.Gold24KRate * 14m / 24m, 2).ToString("N2");
                    else if (g.GroupName.IndexOf("Silver", StringComparison.OrdinalIgnoreCase) >= 0 || g.GroupName.Contains("925"))
                        g.RateText = r.SilverRate.ToString("N2");
                    else if (g.GroupName.IndexOf("Platinum", StringComparison.OrdinalIgnoreCase) >= 0 || g.GroupName.Contains("950"))
                        g.RateText = r.PlatinumRate.ToString("N2");
                    else if (g.GroupName.IndexOf("Diamond", StringComparison.OrdinalIgnoreCase) >= 0 || g.GroupName.IndexOf("Solitaire", StringComparison.OrdinalIgnoreCase) >= 0)
                        g.RateText = r.DiamondRate.ToString("N2");
                }

                // Only a live result starts the lock. After an offline result the finally block
                // re-enables the button, so it can be pressed again at once.
                if (r.IsLiveOnline)
                {
                    // Strict 1-minute cooldown lock
                    _lastFetchTime = DateTime.Now;
                    // hh with tt shows the time on a 12-hour clock with an AM or PM marker.
                    var when = r.Timestamp.ToString("dd-MMM-yyyy  hh:mm:ss tt");
                    lblFeedStatus.Text = "✅  " + r.Source + "   •   Fetched at " + when;
                    StartCooldownTimer(CooldownSeconds);
                }
                else
                {
                    lblFeedStatus.Text = "⚠️  Network unavailable — showing configured defaults";
                    MessageBox.Show(
                        "Could not reach live market feed.\n\n" +
                        "Rates shown are from your configured defaults.\n" +
                        "Please verify your internet connection and try again.",
                        "Live Feed Unavailable",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                lblFeedStatus.Text = "❌  Fetch failed: " + ex.Message;
                MessageBox.Show(
                    "Error fetching live rates:\n\n" + ex.Message +
                    "\n\nPlease check your internet connection.",
                    "Refresh Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Re-enable button only if cooldown is not running (it is calculated dynamically)
                if (btnRefresh.IsEnabled == false && (_cooldownTimer == null || !_cooldownTimer.IsEnabled))
                {
                    // After a live fetch the new timer is running, so the button stays locked.
                    // After an offline result or an exception no timer runs, and the button is
                    // re-enabled here.
                    btnRefresh.IsEnabled = true;
                    btnRefresh.Content = "🔄 Refresh Live Market";
                }
            }
        }

        // ----------- BROADCAST: compute, persist, notify subscribers ---------
        private void BtnBroadcast_Click(object sender, RoutedEventArgs e)
        {
            // Update static values from the dynamic groups
            foreach (var g in GroupRates)
            {
                // Copies each row's Rate back into the statics using the same name tests; when two
                // rows hit the same branch, the later row wins. 14K, Gemstone, Pearl and unmatched
                // rows change no static rate but still reach the database below.
                if (g.GroupName.IndexOf("24K", StringComparison.OrdinalIgnoreCase) >= 0 || (g.GroupName.Contains("999") && g.GroupName.IndexOf("Silver", StringComparison.OrdinalIgnoreCase) < 0))
                    CurrentGold24KRate = g.Rate;
                else if (g.GroupName.IndexOf("22K", StringComparison.OrdinalIgnoreCase) >= 0 || g.GroupName.Contains("916"))
                    CurrentGold22KRate = g.Rate;
                else if (g.GroupName.IndexOf("18K", StringComparison.OrdinalIgnoreCase) >= 0 || g.GroupName.Contains("750"))
                    CurrentGold18KRate = g.Rate;
                else if (g.GroupName.IndexOf("Silver", StringComparison.OrdinalIgnoreCase) >= 0 || g.GroupName.Contains("925"))
                    CurrentSilverRate = g.Rate;
                else if (g.GroupName.IndexOf("Platinum", StringComparison.OrdinalIgnoreCase) >= 0 || g.GroupName.Contains("950"))
                    CurrentPlatinumRate = g.Rate;
                else if (g.GroupName.IndexOf("Diamond", StringComparison.OrdinalIgnoreCase) >= 0 || g.GroupName.IndexOf("Solitaire", StringComparison.OrdinalIgnoreCase) >= 0)
                    CurrentDiamondRate = g.Rate;
            }
            LastUpdated = DateTime.Now;

            // The file is saved before the database update, so the new rates survive a restart
            // even when that update fails.
            SavePersistedRates();

            // Update rates of active jewellery in-stock inventory in the database
            bool databaseUpdated = UpdateDatabaseItemRates(GroupRates);

            // Subscribers are told of the change even when the database update failed, since the
            // statics and the file already hold the new rates.
            RatesUpdated?.Invoke();
            // A failed database update has shown its error, and the dialog stays open to try again.
            if (!databaseUpdated) return;

            // Built from each row's own Rate and UnitDisplay, so rows that set no static rate,
            // such as 14K, still appear.
            string summary = string.Join("\n", System.Linq.Enumerable.Select(GroupRates,
                g => $"  {g.Icon}  {g.GroupName} : ₹{g.Rate:N2} {g.UnitDisplay}"));
            MessageBox.Show(
                "Bullion rates successfully broadcasted and updated for all active jewellery inventory in the database!\n\n" + summary,
                "Rates Broadcast",
                MessageBoxButton.OK, MessageBoxImage.Information);

            // Reached only after the database update succeeded.
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Writes each group's rate into its group row, its item rates, and the selling prices of
        /// purchase and stock rows that still have unsold quantity. Returns false, after showing
        /// the error, when the database could not be updated.
        /// </summary>
        private static bool UpdateDatabaseItemRates(System.Collections.Generic.IEnumerable<JewelleryGroupRateModel> groups)
        {
            try
            {
                // One connection serves every group, and each group's statements run in their own
                // Execute call. If one throws, the groups before it have already run and the rest
                // are skipped.
                using (var conn = DBHelper.Instance.GetNewConnection())
                {
                    foreach (var g in groups)
                    {
                        decimal rate = g.Rate;
                        // A row without a positive rate is skipped, so a zero or empty entry never
                        // clears stored prices.
                        if (rate <= 0) continue;
                        // Formatted invariantly because the value goes straight into the SQL text,
                        // where a comma separator would change its meaning.
                        string rateStr = rate.ToString(System.Globalization.CultureInfo.InvariantCulture);
                        // The batch first stores the rate on the group row, which
                        // LoadDynamicGroupsFromDatabase later reads back as last_updated_price. It
                        // then sets the plain rate on every non-deleted item in the group.
                        long gId = g.Id;

                        // Query execution on Item_groups, Item_rates, Purchase_invoice, and Stock_register
                        string sql = $@"
UPDATE Item_groups SET last_updated_price = {rateStr} WHERE Id = {gId};

UPDATE Item_rates SET rate = {rateStr}
WHERE item_Id IN (
    SELECT i.Id FROM Items i 
    WHERE i.group_Id = {gId} AND i.is_deleted = 0
);

UPDATE Purchase_invoice SET selling_rate = ROUND({rateStr} * {@"COALESCE(
    NULLIF(CAST(fld4 AS NUMERIC), 0),
    NULLIF(weight, 0),
    NULLIF(CAST(fld2 AS NUMERIC), 0),
    (SELECT NULLIF(i.avg_wt, 0) FROM Items i WHERE i.Id = Purchase_invoice.item_Id),
    (SELECT NULLIF(CAST(i.fld4 AS NUMERIC), 0) FROM Items i WHERE i.Id = Purchase_invoice.item_Id),
    (SELECT NULLIF(CAST(i.fld2 AS NUMERIC), 0) FROM Items i WHERE i.Id = Purchase_invoice.item_Id),
    1
)"}, 2)
WHERE item_Id IN (
    SELECT i.Id FROM Items i 
    WHERE i.group_Id = {gId} AND i.is_deleted = 0
) {@"
    AND (nil_stock = 0 OR nil_stock IS NULL)
    AND (
        Unique_Batch_ID IS NULL 
        OR Unique_Batch_ID = '' 
        OR Purchase_invoice.qty > (
            SELECT COALESCE(SUM(si.qty), 0) 
            FROM Sales_invoice si 
            WHERE si.type = 'S' AND si.Unique_Batch_ID = Purchase_invoice.Unique_Batch_ID
        )
    )
"};

UPDATE Stock_register SET rate = ROUND({rateStr} * {@"COALESCE(
    NULLIF(CAST(fld4 AS NUMERIC), 0),
    NULLIF(weight, 0),
    NULLIF(CAST(fld2 AS NUMERIC), 0),
    (SELECT NULLIF(i.avg_wt, 0) FROM Items i WHERE i.Id = Stock_register.item_Id),
    (SELECT NULLIF(CAST(i.fld4 AS NUMERIC), 0) FROM Items i WHERE i.Id = Stock_register.item_Id),
    (SELECT NULLIF(CAST(i.fld2 AS NUMERIC), 0) FROM Items i WHERE i.Id = Stock_register.item_Id),
    1
)"}, 2)
WHERE (type = 'I' OR type IS NULL) AND item_Id IN (
    SELECT i.Id FROM Items i 
    WHERE i.group_Id = {gId} AND i.is_deleted = 0
) {@"
    AND (nil_stock = 0 OR nil_stock IS NULL)
    AND (
        Unique_Batch_ID IS NULL 
        OR Unique_Batch_ID = '' 
        OR Stock_register.qty > (
            SELECT COALESCE(SUM(si.qty), 0) 
            FROM Sales_invoice si 
            WHERE si.type = 'S' AND si.Unique_Batch_ID = Stock_register.Unique_Batch_ID
        )
    )
"};";
                        // Purchase and stock prices are the rate times the first non-zero weight
                        // among the row's fld4, weight and fld2, then the item's avg_wt, fld4 and
                        // fld2, else 1, rounded to two places. With rate 6850, fld4 null and
                        // weight 10.5, that gives 71925.00. Only rows not marked nil_stock change,
                        // and only when they have no batch ID or their qty exceeds the type 'S'
                        // sales qty for that batch. Stock rows must also be type 'I' or null.
                        conn.Execute(sql);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // The error is shown here, so the caller only needs the false result to keep the
                // dialog open.
                MessageBox.Show("Could not update the rates in the database: " + ex.Message, "Rates Broadcast", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }
    }
}
