/*
 * Builds all five live rates from four sequential GET requests on one HttpClient: the USD to INR
 * rate first, then the gold, silver and platinum futures, each converted with the same factor. The
 * rate properties are assigned only after all four requests have succeeded. If any request or JSON
 * lookup throws, every rate is set to its default instead, so the properties never mix live and
 * default values. The method returns the service itself, so a caller can await it and read the
 * rates from the result.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using RfidJewellery.Config;
using RfidJewellery.Drivers;

namespace RfidJewellery.Services
{
    /// <summary>
    /// Fetches the morning bullion rates in rupees per gram from COMEX futures (Yahoo Finance) and
    /// the USD to INR rate (Frankfurter); any failure gives the configured defaults, never an
    /// exception.
    /// </summary>
    public class BullionRateService
    {
        /// <summary>
        /// Futures are quoted in US dollars per troy ounce, and this divides them down to grams.
        /// </summary>
        private const decimal GramsPerTroyOunce = 31.1034768m;
        /// <summary>
        /// Platinum and diamond defaults are fixed here, while the gold and silver defaults come
        /// from the configuration.
        /// </summary>
        private const decimal DefaultPlatinumRate = 3250.00m;
        private const decimal DefaultDiamondRate = 65000.00m;

        private readonly JewelryConfig _config;

        public BullionRateService(JewelryConfig config)
        {
            // The configuration comes from the argument first, then from the reader manager's
            // shared configuration, and finally from a new JewelryConfig with its own defaults.
            _config = config ?? RfidReaderManager.Instance.JewelryConfig ?? new JewelryConfig();
        }

        public decimal Gold24KRate { get; private set; }
        public decimal Gold22KRate { get; private set; }
        public decimal Gold18KRate { get; private set; }
        public decimal SilverRate { get; private set; }
        public decimal PlatinumRate { get; private set; }
        /// <summary>
        /// Diamond has no feed and always keeps its default.
        /// </summary>
        public decimal DiamondRate { get; private set; } = DefaultDiamondRate;
        /// <summary>
        /// True only when all four requests succeeded; it is false after any fallback.
        /// </summary>
        public bool IsLiveOnline { get; private set; }
        /// <summary>
        /// Set at the start of each fetch, so it records the attempt even when the defaults are
        /// used.
        /// </summary>
        public DateTime Timestamp { get; private set; }
        public string Source { get; private set; }

        public async Task<BullionRateService> FetchMorningRatesAsync()
        {
            Timestamp = DateTime.Now;
            try
            {
                // The 10-second timeout applies to each request, and the four requests run one
                // after another.
                using (HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
                {
                    client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0");

                    // Rupees per gram = USD per troy ounce x USDINR / grams per troy ounce.
                    decimal inrPerGramPerUsdOunce = await FetchUsdInrAsync(client).ConfigureAwait(false) / GramsPerTroyOunce;
                    // With USDINR 84.2 and GC=F 2650.5, the factor is 84.2 / 31.1034768 ≈ 2.70709,
                    // which gives about ₹7175.15 per gram of 24K gold.
                    decimal gold24K = await FetchFuturesUsdAsync(client, "GC=F").ConfigureAwait(false) * inrPerGramPerUsdOunce;
                    decimal silver = await FetchFuturesUsdAsync(client, "SI=F").ConfigureAwait(false) * inrPerGramPerUsdOunce;
                    decimal platinum = await FetchFuturesUsdAsync(client, "PL=F").ConfigureAwait(false) * inrPerGramPerUsdOunce;

                    Gold24KRate = Math.Round(gold24K, 2);
                    // 22K and 18K are not fetched; they are the 24K price scaled by purity and
                    // computed from the unrounded value. For example, 7175.15 × 22 / 24 ≈ 6577.22.
                    Gold22KRate = Math.Round(gold24K * 22m / 24m, 2);
                    Gold18KRate = Math.Round(gold24K * 18m / 24m, 2);
                    SilverRate = Math.Round(silver, 2);
                    PlatinumRate = Math.Round(platinum, 2);
                    IsLiveOnline = true;
                    Source = "Yahoo Finance COMEX (GC=F / SI=F / PL=F) + Frankfurter USD/INR";
                }
            }
            catch (Exception ex)
            {
                // Reached on a timeout, an HTTP error status, unparsable JSON or a missing
                // property. Every rate is replaced, including any that were already fetched.
                System.Diagnostics.Debug.WriteLine("[Bullion Feed Error] " + ex.Message);
                Gold24KRate = _config.DefaultGold24KRate;
                Gold22KRate = _config.DefaultGold22KRate;
                Gold18KRate = _config.DefaultGold18KRate;
                SilverRate = _config.DefaultSilverRate;
                PlatinumRate = DefaultPlatinumRate;
                IsLiveOnline = false;
                Source = "Configured default rates";
            }
            return this;
        }

        private async Task<decimal> FetchFuturesUsdAsync(HttpClient client, string symbol)
        {
            // The trailing slash is trimmed so the path has a single separator, and the symbol is
            // escaped so its "=" is sent as %3D.
            string url = _config.YahooFinanceChartBaseUrl.TrimEnd('/') + "/" + Uri.EscapeDataString(symbol) + "?interval=1d&range=1d";
            using (JsonDocument doc = JsonDocument.Parse(await client.GetStringAsync(url).ConfigureAwait(false)))
            {
                // An empty "result" array or a missing property throws here, and the caller's
                // catch turns that into default rates.
                return doc.RootElement.GetProperty("chart").GetProperty("result")[0]
                          .GetProperty("meta").GetProperty("regularMarketPrice").GetDecimal();
            }
        }

        private async Task<decimal> FetchUsdInrAsync(HttpClient client)
        {
            // The rate returned is rupees per US dollar, which the caller multiplies into every
            // futures price.
            string url = _config.FrankfurterBaseUrl.TrimEnd('/') + "/latest?from=USD&to=INR";
            using (JsonDocument doc = JsonDocument.Parse(await client.GetStringAsync(url).ConfigureAwait(false)))
            {
                return doc.RootElement.GetProperty("rates").GetProperty("INR").GetDecimal();
            }
        }
    }
}
