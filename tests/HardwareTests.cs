/*
 * Runs the reader manager against the virtual simulator, the serial UHF driver through a pair of
 * pseudo-terminals created by socat, the scale's line parser directly, and the LLRP driver against
 * a loopback TcpListener that plays the reader. The socat test needs socat installed and
 * Unix-style /dev/pts devices. Events are collected in concurrent queues because drivers can raise
 * them from their own threads. The WaitUntil helper polls for a condition, and the assertions then
 * check what arrived.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using RfidJewellery.Config;
using RfidJewellery.Core;
using RfidJewellery.Drivers;
using RfidJewellery.Simulators;
using Xunit;

namespace RfidJewellery.Tests
{
    public class HardwareTests
    {
        /// <summary>
        /// Polls every 20 ms and returns quietly on timeout, so a failure shows up in the assertion
        /// that follows, not here.
        /// </summary>
        private static async Task WaitUntil(Func<bool> condition, int timeoutMs = 10000)
        {
            var sw = Stopwatch.StartNew();
            while (!condition() && sw.ElapsedMilliseconds < timeoutMs) await Task.Delay(20);
        }

        [Fact]
        public async Task SimulatorSettingConnectsReaderAndScale()
        {
            using (var manager = new RfidReaderManager())
            {
                var weights = new ConcurrentQueue<decimal>();
                // The handler is attached before InitializeAsync so that a weight reported as soon
                // as the scale connects is still captured.
                manager.ScaleWeightChanged += (s, e) => weights.Enqueue(e.WeightGrams);

                Assert.True(await manager.InitializeAsync(new RfidConfig { ReaderType = RfidReaderType.VirtualSimulator }));

                Assert.Equal(ReaderConnectionState.Connected, manager.ActiveReader.State);
                Assert.True(manager.ActiveScale.IsConnected);
                await WaitUntil(() => !weights.IsEmpty);
                // The simulated scale's first reading must be 5.420 g, and the same value must be
                // kept as the last stable weight.
                Assert.Equal(5.420m, weights.First());
                Assert.Equal(5.420m, manager.ActiveScale.LastStableWeightGrams);
            }
        }

        [Fact]
        public async Task ScanningReportsWholeTrayAndDropsRepeatsWithin300Ms()
        {
            using (var manager = new RfidReaderManager())
            {
                var reads = new ConcurrentQueue<string>();
                manager.TagRead += (s, e) => reads.Enqueue(e.Epc);
                await manager.InitializeAsync(new RfidConfig { ReaderType = RfidReaderType.VirtualSimulator });

                await manager.StartScanningAsync();
                // Distinct is used because repeated inventory rounds can report the same tray tag
                // more than once.
                await WaitUntil(() => reads.Distinct().Count() >= 24);
                await manager.StopScanningAsync();
                Assert.Equal(24, reads.Distinct().Count());

                var simulator = (VirtualRfidHardwareSimulator)manager.ActiveReader;
                string epc = "E20000172211010823456789";
                // The count is checked straight after the calls, so TagRead must be raised before
                // TriggerSingleTag returns. The second trigger falls inside the 300 ms window and
                // is dropped.
                simulator.TriggerSingleTag(epc, "", "", 1m);
                simulator.TriggerSingleTag(epc, "", "", 1m);
                Assert.Equal(1, reads.Count(r => r == epc));
                // 350 ms is longer than the 300 ms window, so the third trigger is reported again.
                await Task.Delay(350);
                simulator.TriggerSingleTag(epc, "", "", 1m);
                Assert.Equal(2, reads.Count(r => r == epc));
            }
        }

        [Fact]
        public async Task GenericSerialDriverReadsInventoryFrameAndSendsWriteFrame()
        {
            // socat links two pseudo-terminals. The driver opens the "reader" end, and the test
            // acts as the reader on the "host" end.
            string folder = Directory.CreateTempSubdirectory("rfidjewellery-pty").FullName;
            var socat = Process.Start(new ProcessStartInfo("socat",
                $"pty,raw,echo=0,link={folder}/reader pty,raw,echo=0,link={folder}/host") { RedirectStandardError = true });
            try
            {
                await WaitUntil(() => File.Exists($"{folder}/reader") && File.Exists($"{folder}/host"));
                // LinkTarget resolves the symlink to the real device path, which is passed to the
                // driver as the port name.
                string readerPort = new FileInfo($"{folder}/reader").LinkTarget;
                using (var host = new FileStream(new FileInfo($"{folder}/host").LinkTarget, FileMode.Open, FileAccess.ReadWrite))
                using (var driver = new GenericSerialUhfDriver(new RfidConfig { PortName = readerPort, ReadTimeoutMs = 10000 }))
                {
                    Assert.True(await driver.ConnectAsync());

                    // The write is started but not awaited, so the test can read the request frame
                    // and then answer it.
                    Task<TagWriteResult> write = driver.WriteEpcAsync("30361F49C800004000000001", "00000000");
                    // The buffer matches the expected frame: 7 bytes of head, type, command and
                    // length, a 21-byte parameter block, then checksum and end.
                    var frame = new byte[28];
                    // ReadExactly blocks, so it runs on the thread pool with a 10-second cap
                    // instead of hanging the test.
                    await Task.Run(() => host.ReadExactly(frame)).WaitAsync(TimeSpan.FromSeconds(10));
                    // Head, type, 0x49, length 21, password, EPC bank, word 2, 6 words, EPC, checksum, end.
                    Assert.Equal("BB0049001500000000010002000630361F49C8000040000000013E7E", Convert.ToHexString(frame));
                    // The reader's answer: written, with the tag's PC and new EPC.
                    host.Write(Convert.FromHexString("BB014900100E300030361F49C800004000000001006F7E"));
                    host.Flush();
                    Assert.True((await write).Success);

                    // A write that the reader answers with error 0x10 fails.
                    write = driver.WriteEpcAsync("30361F49C800004000000001", "00000000");
                    await Task.Run(() => host.ReadExactly(frame)).WaitAsync(TimeSpan.FromSeconds(10));
                    // An error answer carrying code 0x10 must make the pending write fail, with
                    // that code named in the message.
                    host.Write(Convert.FromHexString("BB01FF000110117E"));
                    host.Flush();
                    TagWriteResult failed = await write;
                    Assert.False(failed.Success);
                    Assert.Contains("0x10", failed.ErrorMessage);

                    var tags = new ConcurrentQueue<TagReadEvent>();
                    driver.TagDiscovered += (s, e) => tags.Enqueue(e);
                    // Inventory starts only after both writes have finished, and the handler is
                    // already attached, so both tag frames are counted.
                    Assert.True(await driver.StartInventoryAsync());
                    // RSSI byte 0x54 (-42 dBm), PC 0x3000 (6 words), EPC, CRC, checksum, end;
                    // then a frame whose EPC holds the end byte 0x7E before the frame's end.
                    host.Write(Convert.FromHexString("BB0222001154300030361F49C8000040000000011234D67E" +
                        "BB0222001154300030361F49C8000A800000007E12349D7E"));
                    // A parser that ended frames at the first 0x7E would cut the second frame
                    // short and lose its EPC.
                    host.Flush();

                    await WaitUntil(() => tags.Count >= 2);
                    Assert.Equal(new[] { "30361F49C800004000000001", "30361F49C8000A800000007E" }, tags.Select(t => t.Epc));
                    Assert.Equal(-42.0, tags.First().Rssi);
                    // The frames carry no TID, and none is made up.
                    Assert.Equal("", tags.First().Tid);
                }
            }
            finally
            {
                // Runs even when an assertion fails, so socat does not outlive the test and the
                // temporary links are removed.
                socat.Kill();
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void ScaleLinesGiveSignedWeightAndKeepLastStable()
        {
            // ParseScaleLine is called directly, so no serial port is opened and events arrive on
            // the test thread.
            using (var scale = new PrecisionScaleDriver())
            {
                var readings = new List<ScaleReadingEventArgs>();
                scale.WeightChanged += (s, e) => readings.Add(e);

                scale.ParseScaleLine("ST,+  001.234 g");
                Assert.Equal(1.234m, readings[0].WeightGrams);
                Assert.True(readings[0].IsStable);

                scale.ParseScaleLine("US,+  002.500 g");
                Assert.Equal(2.500m, readings[1].WeightGrams);
                Assert.False(readings[1].IsStable);
                // An unstable reading still raises WeightChanged but leaves the last stable weight
                // unchanged.
                Assert.Equal(1.234m, scale.LastStableWeightGrams);

                scale.ParseScaleLine("ST,-  000.512 g");
                Assert.Equal(-0.512m, readings[2].WeightGrams);
                // The sign comes from the character after the comma, and the stable negative
                // reading replaces the last stable weight.
                Assert.True(readings[2].IsNegative);
                Assert.Equal(-0.512m, scale.LastStableWeightGrams);

                // Other units are given in grams, and a PC whose decimal point is a comma still
                // reads the scale's '.'.
                CultureInfo culture = CultureInfo.CurrentCulture;
                // de-DE uses a comma as its decimal separator. The finally block restores the
                // culture so later tests are not affected.
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                try
                {
                    scale.ParseScaleLine("ST,+  002.500 ct");
                    scale.ParseScaleLine("ST,+  0.001250 kg");
                    scale.ParseScaleLine("ST,+  0.100 oz");
                }
                finally
                {
                    CultureInfo.CurrentCulture = culture;
                }
                // 2.5 ct × 0.2 g = 0.5 g; 0.00125 kg × 1000 = 1.25 g; 0.1 oz × 28.349523125 g =
                // 2.8349523125 g.
                Assert.Equal(new[] { 0.5m, 1.25m, 2.8349523125m }, readings.Skip(3).Select(r => r.WeightGrams));
            }
        }

        [Fact]
        public async Task LlrpReportRaisesOneEventPerTagAndKeepaliveNone()
        {
            // Port 0 lets the system pick a free port, which is then read back into the driver's
            // configuration.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var config = new RfidConfig { IpAddress = "127.0.0.1", TcpPort = ((IPEndPoint)listener.LocalEndpoint).Port };
            using (var driver = new LlrpReaderDriver(config))
            {
                var events = new ConcurrentQueue<TagReadEvent>();
                driver.TagDiscovered += (s, e) => events.Enqueue(e);
                // Accepting starts before ConnectAsync, so the listener is already waiting when
                // the driver dials in.
                Task<TcpClient> accept = listener.AcceptTcpClientAsync();
                Assert.True(await driver.ConnectAsync());
                using (TcpClient reader = await accept)
                {
                    Assert.True(await driver.StartInventoryAsync());
                    NetworkStream stream = reader.GetStream();
                    // KEEPALIVE (type 62), header only.
                    stream.Write(Convert.FromHexString("043E0000000A00000001"));
                    // RO_ACCESS_REPORT (type 61), 73 bytes, with two TagReportData parameters:
                    // EPC-96, AntennaID 1, PeakRSSI -60; then EPCData (96 bits), ROSpecID,
                    // FirstSeenTimestampUTC, AntennaID 2, PeakRSSI -50.
                    stream.Write(Convert.FromHexString(
                        "043D0000004900000002" +
                        "00F00016" + "8D30361F49C800004000000001" + "810001" + "86C4" +
                        "00F00029" + "00F10012006030361F49C800004000000002" + "8900000001" + "820000000000000001" + "810002" + "86CE"));
                    // A last report with one tag marks the end of what the two before it raised. It
                    // is sent in two parts split inside its header; the pause only lets the driver
                    // see the first part alone.
                    stream.Write(Convert.FromHexString("043D0000"));
                    stream.Flush();
                    await Task.Delay(500);
                    // This completes the 10-byte LLRP header, length 27 and message ID 3, followed
                    // by one 17-byte TagReportData.
                    stream.Write(Convert.FromHexString("001B00000003" + "00F00011" + "8D30361F49C800004000000003"));

                    await WaitUntil(() => events.Count >= 3);
                }

                var tags = events.ToArray();
                // Exactly three events are expected, so the KEEPALIVE message must raise none.
                Assert.Equal(3, tags.Length);
                Assert.Equal(("30361F49C800004000000001", 1, -60.0), (tags[0].Epc, tags[0].AntennaPort, tags[0].Rssi));
                // The first tag comes from the compact EPC-96 parameter and the second from an
                // EPCData parameter, so both EPC forms are covered, with antenna and RSSI read
                // from each.
                Assert.Equal(("30361F49C800004000000002", 2, -50.0), (tags[1].Epc, tags[1].AntennaPort, tags[1].Rssi));
                Assert.Equal("30361F49C800004000000003", tags[2].Epc);
            }
            // Stopped after the driver is disposed; the socket accepted from it has already been
            // closed.
            listener.Stop();
        }
    }
}
