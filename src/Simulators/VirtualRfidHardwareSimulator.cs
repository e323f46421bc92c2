using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RfidJewellery.Core;

namespace RfidJewellery.Simulators
{
    /// <summary>
    /// Virtual UHF RFID Reader hardware simulator for safe, zero-hardware boutique compliance testing.
    /// Generates a virtual tray of 24 high-value jewelry items with auto-inventory cycles.
    /// </summary>
    public class VirtualRfidHardwareSimulator : IRfidReaderDriver, IDisposable
    {
        private ReaderConnectionState _state = ReaderConnectionState.Disconnected;
        private bool _isInventoryRunning;
        private CancellationTokenSource _inventoryCts;
        /// <summary>
        /// Built once in the constructor; the same 24 event objects are raised on every sweep, so
        /// handlers see their timestamps change.
        /// </summary>
        private readonly List<TagReadEvent> _mockJewelryTray = new List<TagReadEvent>();

        public string DriverName => "Virtual UHF RFID Hardware Simulator (Velvet Tray & POS)";
        public ReaderConnectionState State 
        { 
            get => _state; 
            private set 
            { 
                if (_state != value) 
                { 
                    _state = value; 
                    StateChanged?.Invoke(this, _state); 
                } 
            } 
        }

        public event EventHandler<TagReadEvent> TagDiscovered;
        public event EventHandler<ReaderConnectionState> StateChanged;
        public event EventHandler<string> ErrorOccurred;

        public VirtualRfidHardwareSimulator()
        {
            InitializeMockTray();
        }

        private void InitializeMockTray()
        {
            string[] huids = { "H8K92A", "J4M19C", "R7X55B", "K2P88D", "W9L33E", "N6T44F", "M1Q77G", "B5V22H" };
            
            // Item i gets code JWL-(1000+i); items 1-8 are 22K rings, 9-16 18K bangles, 17-24 24K
            // coins.
            for (int i = 1; i <= 24; i++)
            {
                // EPC: strict 24-char 96-bit hex code starting with header 30 (GIAI-96)
                string epc = $"3034257BF400B1C0{i:X8}";
                string tid = $"E2801130200020{i:X10}";
                // The eight codes repeat every eight items, so item 9 shares item 1's code.
                string huid = huids[(i - 1) % huids.Length];
                // Gross weight steps by 0.250 g from 4.250 g (item 1) to 10.000 g (item 24); net
                // is gross less the fixed 0.200 g stone.
                decimal weight = 4.000m + (i * 0.250m);
                
                _mockJewelryTray.Add(new TagReadEvent
                {
                    Epc = epc,
                    Tid = tid,
                    Huid = huid,
                    ItemCode = $"JWL-{1000 + i}",
                    ItemName = i <= 8 ? $"22K Gold Solitaire Ring #{i}" 
                             : i <= 16 ? $"18K Diamond Bangle #{i}" 
                             : $"24K Pure Gold Coin #{i}",
                    Purity = i <= 8 ? "22K" : i <= 16 ? "18K" : "24K",
                    GrossWeight = weight,
                    NetWeight = weight - 0.200m,
                    StoneWeight = 0.200m,
                    SellingPrice = ((weight - 0.200m) * 6850.00m) + 1500.00m,
                    Rssi = -42.0 - (i % 5),
                    AntennaPort = 1,
                    Timestamp = DateTime.UtcNow
                });
            }
        }

        public Task<bool> ConnectAsync()
        {
            State = ReaderConnectionState.Connected;
            return Task.FromResult(true);
        }

        public Task<bool> DisconnectAsync()
        {
            // Stopping completes synchronously, so the discarded task is already done.
            _ = StopInventoryAsync();
            State = ReaderConnectionState.Disconnected;
            return Task.FromResult(true);
        }

        /// <summary>
        /// Starts continuous inventory loop. Automatically emits tags at 15ms intervals.
        /// </summary>
        public Task<bool> StartInventoryAsync()
        {
            // A second start, or a start soon after a stop, cancels the earlier loop, and each
            // loop keeps its own token, so only one loop sweeps the tray.
            _isInventoryRunning = true;
            State = ReaderConnectionState.Polling;
            _inventoryCts?.Cancel();
            _inventoryCts = new CancellationTokenSource();
            CancellationToken token = _inventoryCts.Token;

            _ = Task.Run(async () =>
            {
                // One sweep of 24 tags takes about 24 x 15 ms = 360 ms plus the 300 ms pause.
                while (!token.IsCancellationRequested && _isInventoryRunning)
                {
                    // Emit tags in the tray to simulate antenna sweep
                    foreach (var tag in _mockJewelryTray)
                    {
                        // Stop clears this flag and cancels the token, so a sweep ends between tags
                        // rather than finishing the tray.
                        if (!_isInventoryRunning || token.IsCancellationRequested) break;
                        
                        // Update timestamp to simulate real-time
                        tag.Timestamp = DateTime.UtcNow;
                        TagDiscovered?.Invoke(this, tag);
                        
                        await Task.Delay(15); // High-speed sweep interval
                    }
                    await Task.Delay(300); // Scan idle interval between sweeps
                }
            });

            return Task.FromResult(true);
        }

        public Task<bool> StopInventoryAsync()
        {
            _isInventoryRunning = false;
            _inventoryCts?.Cancel();
            
            // Stopping only returns to Connected from Polling, so a disconnected or errored state
            // is kept.
            if (State == ReaderConnectionState.Polling) 
                State = ReaderConnectionState.Connected;
                
            return Task.FromResult(true);
        }

        /// <summary>
        /// Trigger a single tag read on demand (e.g. test hardware buttons in POS).
        /// </summary>
        public void TriggerSingleTag(string epc, string tid, string huid, decimal grossWeight)
        {
            TagDiscovered?.Invoke(this, new TagReadEvent
            {
                Epc = epc,
                Tid = tid,
                Huid = huid,
                GrossWeight = grossWeight,
                Rssi = -38.0,
                AntennaPort = 1,
                Timestamp = DateTime.UtcNow
            });
        }

        /// <summary>
        /// Always reports success at EPC word offset 2 without changing the tray.
        /// </summary>
        public Task<TagWriteResult> WriteEpcAsync(string newEpcHex, string accessPasswordHex = "00000000", string targetTid = null)
        {
            return Task.FromResult(new TagWriteResult
            {
                Success = true,
                EpcWritten = newEpcHex,
                TargetBank = MemoryBankEnum.EPC,
                WordOffset = 2
            });
        }

        public Task<TagWriteResult> WriteUserDataAsync(string dataHex, int wordOffset = 0, string accessPasswordHex = "00000000")
        {
            return Task.FromResult(new TagWriteResult
            {
                Success = true,
                TargetBank = MemoryBankEnum.User,
                WordOffset = wordOffset
            });
        }

        public Task<bool> LockTagAsync(MemoryBankEnum bank, string accessPasswordHex) => Task.FromResult(true);
        public Task<bool> SetAntennaPowerAsync(int powerDbm) => Task.FromResult(true);
        public Task<bool> SetFrequencyRegionAsync(Config.FrequencyRegion region) => Task.FromResult(true);

        public void Dispose() => DisconnectAsync().Wait(500);
    }
}
