/*
 * Exercises the service classes by their outputs: SGTIN-96 hex encoding, the WhatsApp share link,
 * proximity scaling, bullion rates and CCTV snapshots. The rate and snapshot tests run a
 * TestHttpServer and point the config base URLs at its routes, so the services make real HTTP
 * calls to 127.0.0.1. FeedRoutes builds the route table the rate tests share, and leaving a symbol
 * out of it makes that feed answer 404.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using RfidJewellery.Config;
using RfidJewellery.Services;
using Xunit;

namespace RfidJewellery.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void Sgtin96EncodesSevenDigitPrefixWithPartition5()
        {
            // 0x30 | filter 1 | partition 5 | 8901234 in 24 bits | item 1 in 20 bits | serial 1 in 38 bits.
            Assert.Equal("30361F49C800004000000001", Sgtin96Encoder.Encode(8901234, 1, 1));
        }

        [Fact]
        public void WhatsAppLinkGoesToIndianNumberWithCertificateDetails()
        {
            // The phone number's hyphen is dropped and 91 is put in front, giving 919876543210 in
            // the asserted URL.
            string url = JewelryCertificateService.BuildWhatsAppShareUrl("98765-43210", "AB12CD", "Gold Ring", 5.5m, "22 Karat (916 Fineness)");

            Assert.StartsWith("https://wa.me/919876543210?text=", url);
            // The 6 skips the "?text=" marker itself, leaving only the encoded message to
            // unescape.
            string text = Uri.UnescapeDataString(url.Substring(url.IndexOf("?text=") + 6));
            Assert.Contains("Gold Ring", text);
            Assert.Contains("AB12CD", text);
            Assert.Contains("22 Karat (916 Fineness)", text);
            // A weight of 5.5 must appear with three decimals and a g suffix.
            Assert.Contains("5.500 g", text);
            Assert.Contains("https://www.manakonline.in/MANAK/hallmarkVerification", text);
        }

        [Fact]
        public void ProximityIsLinearBetweenBoundsAndClampedOutside()
        {
            var geiger = new GeigerLocatorService();
            // Trace: (-55 - -80) / (-30 - -80) = 25 / 50 = 50%, compared to six decimal places;
            // -95 lies below -80 and -20 lies above -30, so they clamp to 0 and 100.
            Assert.Equal(50.0, geiger.CalculateProximityPercent(-55, -80, -30), 6);
            Assert.Equal(0.0, geiger.CalculateProximityPercent(-95, -80, -30));
            Assert.Equal(100.0, geiger.CalculateProximityPercent(-20, -80, -30));
        }

        /// <summary>
        /// Answers /fx/latest with 84.2 INR per USD and /chart/&lt;symbol&gt; with that symbol's
        /// price. The price string goes into the JSON unquoted, so it must be valid JSON number
        /// text.
        /// </summary>
        private static Dictionary<string, byte[]> FeedRoutes(params (string Symbol, string Price)[] futures)
        {
            var routes = new Dictionary<string, byte[]>
            {
                ["/fx/latest"] = Encoding.UTF8.GetBytes("{\"amount\":1.0,\"base\":\"USD\",\"date\":\"2026-12-13\",\"rates\":{\"INR\":84.2}}")
            };
            foreach (var (symbol, price) in futures)
                routes["/chart/" + symbol] = Encoding.UTF8.GetBytes($"{{\"chart\":{{\"result\":[{{\"meta\":{{\"regularMarketPrice\":{price}}}}}],\"error\":null}}}}");
            return routes;
        }

        [Fact]
        public async Task BullionRatesAreRupeesPerGramFromLiveFeeds()
        {
            // The silver price equals the grams in a troy ounce, so silver comes out at exactly
            // the INR rate of 84.20 per gram. Platinum gives 1000 x 84.2 / 31.1034768 = 2707.09.
            using (var server = new TestHttpServer(FeedRoutes(("GC=F", "2650.5"), ("SI=F", "31.1034768"), ("PL=F", "1000"))))
            {
                var config = new JewelryConfig { YahooFinanceChartBaseUrl = server.BaseUrl + "/chart", FrankfurterBaseUrl = server.BaseUrl + "/fx" };
                var rates = await new BullionRateService(config).FetchMorningRatesAsync();

                Assert.True(rates.IsLiveOnline);
                // 2650.5 USD/oz x 84.2 INR/USD / 31.1034768 g/oz = 7175.1496 INR/g; 22K and 18K are 22/24 and 18/24 of it.
                Assert.Equal(7175.15m, rates.Gold24KRate);
                // 7175.1496 x 22 / 24 = 6577.2205, rounded to 6577.22.
                Assert.Equal(6577.22m, rates.Gold22KRate);
                // 7175.1496 x 18 / 24 = 5381.3622, rounded to 5381.36.
                Assert.Equal(5381.36m, rates.Gold18KRate);
                Assert.Equal(84.20m, rates.SilverRate);
                Assert.Equal(2707.09m, rates.PlatinumRate);
                // Diamond is 65000 in both rate tests, whichever feeds answer.
                Assert.Equal(65000m, rates.DiamondRate);
            }
        }

        [Fact]
        public async Task BullionRatesFallBackToDefaultsWhenAFeedFails()
        {
            // PL=F is left out, so only the platinum feed returns 404. The asserts below show that
            // this one failure puts gold and silver back on config defaults as well, although
            // their feeds answer.
            using (var server = new TestHttpServer(FeedRoutes(("GC=F", "2650.5"), ("SI=F", "31.1034768"))))
            {
                // Gold 24K gets a non-default value, so the assertion below proves the rate is
                // read from this config object.
                var config = new JewelryConfig { YahooFinanceChartBaseUrl = server.BaseUrl + "/chart", FrankfurterBaseUrl = server.BaseUrl + "/fx", DefaultGold24KRate = 7000m };
                var rates = await new BullionRateService(config).FetchMorningRatesAsync();

                Assert.False(rates.IsLiveOnline);
                Assert.Equal(7000m, rates.Gold24KRate);
                Assert.Equal(config.DefaultGold22KRate, rates.Gold22KRate);
                Assert.Equal(config.DefaultGold18KRate, rates.Gold18KRate);
                Assert.Equal(config.DefaultSilverRate, rates.SilverRate);
                Assert.Equal(3250m, rates.PlatinumRate);
                Assert.Equal(65000m, rates.DiamondRate);
            }
        }

        [Fact]
        public async Task CctvSnapshotIsSavedWhenCaptureIsOnAndSkippedWhenOff()
        {
            // The bytes begin with the JPEG start marker FFD8 and end with the end marker FFD9,
            // which gives a minimal JPEG-shaped body.
            byte[] jpeg = { 0xFF, 0xD8, 0xFF, 0xE0, 0x01, 0x02, 0xFF, 0xD9 };
            string folder = Path.Combine(Path.GetTempPath(), $"rfidjewellery-cctv-{Guid.NewGuid():N}");
            using (var server = new TestHttpServer(new Dictionary<string, byte[]> { ["/cgi-bin/snapshot.cgi"] = jpeg }))
            {
                var config = new AntiFraudConfig { CaptureCctvSnapshot = true, CctvCameraSnapshotUrl = server.BaseUrl + "/cgi-bin/snapshot.cgi", SnapshotSaveDirectory = folder };

                string path = await CctvSnapshotService.Instance.CaptureSnapshotAsync("JWL/1001", "Ring", config);
                Assert.Equal(folder, Path.GetDirectoryName(path));
                // The reference is JWL/1001, and the slash is absent from the saved file name.
                Assert.Contains("JWL1001", Path.GetFileName(path));
                Assert.Equal(jpeg, File.ReadAllBytes(path));

                config.CaptureCctvSnapshot = false;
                // Once capture is switched off, the same service returns null instead of a path.
                Assert.Null(await CctvSnapshotService.Instance.CaptureSnapshotAsync("JWL-1001", "Ring", config));
            }
            Directory.Delete(folder, true);
        }
    }
}
