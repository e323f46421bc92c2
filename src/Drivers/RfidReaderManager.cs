/*
 * Keeps a single shared manager, created on first use, that owns the three config objects. It
 * builds the reader driver chosen by RfidConfig.ReaderType together with a matching scale and
 * relays their events as its own. InitializeAsync must run before scanning, because until then
 * ActiveReader is null and StartScanningAsync and StopScanningAsync do nothing. Tag reads pass
 * through a per-EPC filter that drops repeats arriving within 300 ms. A timer that fires every
 * second removes entries older than two seconds from the dictionary the filter uses. Dispose stops
 * that timer and disposes the reader and the scale.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using RfidJewellery.Config;
using RfidJewellery.Core;
using RfidJewellery.Simulators;

namespace RfidJewellery.Drivers
{
    /// <summary>
    /// Orchestrates initialization and background lifecycle of all active RFID hardware drivers,
    /// software simulators, and precision jewelry weighing scales.
    /// </summary>
    public class RfidReaderManager : IDisposable
    {
        /// <summary>
        /// Lazy with its default mode builds the instance once, even when several threads read
        /// Instance at the same time.
        /// </summary>
        private static readonly Lazy<RfidReaderManager> _instance = new Lazy<RfidReaderManager>(() => new RfidReaderManager());
        public static RfidReaderManager Instance => _instance.Value;

        public RfidConfig Config { get; private set; }
        public AntiFraudConfig AntiFraudConfig { get; private set; }
        public JewelryConfig JewelryConfig { get; private set; }

        public IRfidReaderDriver ActiveReader { get; private set; }
        public IPrecisionScaleDriver ActiveScale { get; private set; }

        public event EventHandler<TagReadEvent> TagRead;
        public event EventHandler<ScaleReadingEventArgs> ScaleWeightChanged;
        public event EventHandler<string> StatusChanged;

        /// <summary>
        /// Maps each EPC to the UTC time of the last read that was allowed through. Both the tag
        /// event thread and the timer thread read and write it, so a concurrent dictionary is used.
        /// </summary>
        private readonly ConcurrentDictionary<string, DateTime> _seenTags = new ConcurrentDictionary<string, DateTime>();
        /// <summary>
        /// Kept in a field so the timer stays referenced while the manager lives and Dispose can
        /// stop it.
        /// </summary>
        private Timer _dedupCleanupTimer;

        public RfidReaderManager()
        {
            Config = new RfidConfig();
            AntiFraudConfig = new AntiFraudConfig();
            JewelryConfig = new JewelryConfig();

            // The first prune runs one second after construction and then every second after that,
            // whether or not any reader has been initialized.
            _dedupCleanupTimer = new Timer(CleanupDeduplicationBuffer, null, 1000, 1000);
        }

        /// <summary>
        /// A null argument keeps the config object already held, so calling it with no arguments
        /// rebuilds the drivers from the current settings.
        /// </summary>
        public async Task<bool> InitializeAsync(RfidConfig rfidCfg = null, AntiFraudConfig fraudCfg = null, JewelryConfig jwlCfg = null)
        {
            if (rfidCfg != null) Config = rfidCfg;
            if (fraudCfg != null) AntiFraudConfig = fraudCfg;
            if (jwlCfg != null) JewelryConfig = jwlCfg;

            // 1. Initialize RFID Reader
            ActiveReader?.Dispose();
            // The previous reader has just been disposed, so calling this method again replaces
            // the driver and does not run a second one alongside it. Any reader type not listed
            // below falls back to the generic serial driver.
            switch (Config.ReaderType)
            {
                case RfidReaderType.LlrpStandard:
                    ActiveReader = new LlrpReaderDriver(Config);
                    break;
                case RfidReaderType.ZebraHandheld:
                    ActiveReader = new ZebraRfidDriver(Config);
                    break;
                case RfidReaderType.ThingMagic:
                    ActiveReader = new ThingMagicDriver(Config);
                    break;
                case RfidReaderType.Chainway:
                    ActiveReader = new ChainwayDriver(Config);
                    break;
                case RfidReaderType.BluetoothSppBle:
                    ActiveReader = new BluetoothSppBleDriver(Config);
                    break;
                case RfidReaderType.VirtualSimulator:
                    ActiveReader = new VirtualRfidHardwareSimulator();
                    break;
                case RfidReaderType.GenericSerialUsb:
                default:
                    ActiveReader = new GenericSerialUhfDriver(Config);
                    break;
            }

            // Handlers are attached only to the new driver, and the disposed one is not referenced
            // any more. Errors reach callers only as text through StatusChanged.
            ActiveReader.TagDiscovered += OnTagDiscovered;
            ActiveReader.ErrorOccurred += (s, err) => StatusChanged?.Invoke(this, $"Reader Error: {err}");

            // 2. Initialize Scale
            ActiveScale?.Dispose();
            // Only the simulator reader type is paired with the simulated scale. Every hardware
            // reader type uses the real scale driver.
            if (Config.ReaderType == RfidReaderType.VirtualSimulator)
            {
                ActiveScale = new VirtualPrecisionScaleSimulator();
            }
            else
            {
                ActiveScale = new PrecisionScaleDriver();
            }

            ActiveScale.WeightChanged += (s, e) => ScaleWeightChanged?.Invoke(this, e);
            ActiveScale.ErrorOccurred += (s, err) => StatusChanged?.Invoke(this, $"Scale Error: {err}");

            // The reader connects before the scale, and the scale is tried even when the reader
            // failed.
            bool readerOk = await ActiveReader.ConnectAsync();
            bool scaleOk = await ActiveScale.ConnectAsync(JewelryConfig.ScalePortName, JewelryConfig.ScaleBaudRate);

            StatusChanged?.Invoke(this, $"Hardware Initialized: Reader={readerOk}, Scale={scaleOk}");
            // Only the reader result is returned, so a failed scale connection shows up only in
            // the status message above.
            return readerOk;
        }

        private void OnTagDiscovered(object sender, TagReadEvent e)
        {
            // Events with a null, empty or whitespace EPC are discarded before they reach the
            // filter or the dictionary.
            if (e == null || string.IsNullOrWhiteSpace(e.Epc)) return;

            // 300ms Deduplication Filter: drop consecutive reads of the same EPC within 300ms
            DateTime now = DateTime.UtcNow;
            if (_seenTags.TryGetValue(e.Epc, out DateTime lastRead))
            {
                // Dropped reads do not update the stored time. For a tag read every 200 ms, the
                // reads at 0 and 400 ms pass and the read at 200 ms is dropped, because 200 is
                // under 300 and 400 minus 0 is not.
                if ((now - lastRead).TotalMilliseconds < 300)
                {
                    return; // Filter duplicate burst read
                }
            }

            // The indexer either adds the EPC or overwrites its time, so the next 300 ms window is
            // measured from this accepted read.
            _seenTags[e.Epc] = now;
            TagRead?.Invoke(this, e);
        }

        private void CleanupDeduplicationBuffer(object state)
        {
            // The two-second cutoff is well above the 300 ms window, so any entry it removes could
            // no longer cause a read to be dropped. A removed tag simply passes through again on
            // its next read.
            DateTime threshold = DateTime.UtcNow.AddSeconds(-2);
            // Enumerating a ConcurrentDictionary while other threads add or remove entries does
            // not throw, so pruning can run at the same time as incoming tag events.
            foreach (var kvp in _seenTags)
            {
                if (kvp.Value < threshold)
                    _seenTags.TryRemove(kvp.Key, out _);
            }
        }

        public async Task StartScanningAsync()
        {
            if (ActiveReader != null)
            {
                // "Started" is reported only when the reader starts; one that refuses, for example
                // because its port is closed, reports its own error.
                if (await ActiveReader.StartInventoryAsync())
                    StatusChanged?.Invoke(this, "RFID Scanning Started");
            }
        }

        public async Task StopScanningAsync()
        {
            if (ActiveReader != null)
            {
                // Scanning is reported as stopped whatever the driver returns, unlike the start
                // path above.
                await ActiveReader.StopInventoryAsync();
                StatusChanged?.Invoke(this, "RFID Scanning Stopped");
            }
        }

        public void Dispose()
        {
            // The timer is disposed before the drivers, so pruning stops alongside them. The
            // manager does not detach its handlers from the reader and scale.
            _dedupCleanupTimer?.Dispose();
            ActiveReader?.Dispose();
            ActiveScale?.Dispose();
        }
    }
}
