/*
 * Groups the settings for the scale connection, the bullion rates, the pricing formula and the
 * hallmark certificate as settable properties with defaults. RfidReaderManager.InitializeAsync
 * passes ScalePortName and ScaleBaudRate to the active scale's ConnectAsync, and that method's
 * default baud rate matches the 9600 here. A manager keeps its own default instance until
 * InitializeAsync receives a replacement.
 */
namespace RfidJewellery.Config
{
    public class JewelryConfig
    {
        // ─── PRECISION SCALE INTEGRATION ────────────────────────────────────
        public bool EnableScaleIntegration { get; set; } = true;
        public string ScalePortName { get; set; } = "COM1";
        public int ScaleBaudRate { get; set; } = 9600;
        public string ScaleProtocol { get; set; } = "Universal_Continuous_ASCII";
        public bool AutoTareBeforeWeighing { get; set; } = false;
        /// <summary>
        /// Three places gives a resolution of 0.001 g, which is one milligram.
        /// </summary>
        public int ScaleDecimalPlaces { get; set; } = 3;
        /// <summary>
        /// In grams, so the default 0.005 is five milligrams.
        /// </summary>
        public decimal ScaleZeroToleranceThreshold { get; set; } = 0.005m;

        // ─── MORNING BULLION LIVE PRICING ───────────────────────────────────
        public bool EnableMorningRateAutoPrompt { get; set; } = true;
        public string BullionFeedProvider { get; set; } = "MCX_IBJA_Composite";
        public decimal DefaultGold24KRate { get; set; } = 7450.00m;
        public decimal DefaultGold22KRate { get; set; } = 6850.00m;
        public decimal DefaultGold18KRate { get; set; } = 5600.00m;
        public decimal DefaultSilverRate { get; set; } = 88.00m;
        /// <summary>
        /// Base addresses of the live feeds: COMEX futures quotes (USD per troy ounce) and the USD
        /// to INR exchange rate.
        /// </summary>
        public string YahooFinanceChartBaseUrl { get; set; } = "https://query1.finance.yahoo.com/v8/finance/chart";
        public string FrankfurterBaseUrl { get; set; } = "https://api.frankfurter.app";

        // ─── DYNAMIC PRICING & WASTAGE FORMULA DEFAULTS ─────────────────────
        public decimal ShowroomPremiumPerGram { get; set; } = 0.00m;
        /// <summary>
        /// Expressed as a percentage, so 1.50 means one and a half percent and not a fraction of
        /// 1.50.
        /// </summary>
        public decimal DefaultAllowedWastagePercent { get; set; } = 1.50m;
        /// <summary>
        /// A flat amount charged per gram, separate from the wastage percentage above.
        /// </summary>
        public decimal DefaultMakingChargePerGram { get; set; } = 350.00m;

        // ─── BIS HALLMARK CERTIFICATE INTEGRATION ───────────────────────────
        public string HallmarkCenterRegNo { get; set; } = "HM/L-987654321";
        public string BisCareVerificationBaseUrl { get; set; } = "https://www.manakonline.in/MANAK/hallmarkVerification";
        public bool AutoSendCertificateWhatsApp { get; set; } = false;
    }
}
