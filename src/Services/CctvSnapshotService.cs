/*
 * Downloads one still image from a configured CCTV snapshot URL and saves it as a JPEG, returning
 * the saved path or null. A single shared instance comes from a lazily created singleton.
 * CaptureSnapshotAsync resolves settings, picks a folder and a file name, then downloads with
 * optional credentials. TestConnectionAsync makes the same kind of GET only to report whether the
 * camera answers with success.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using RfidJewellery.Config;
using RfidJewellery.Drivers;

namespace RfidJewellery.Services
{
    public class CctvSnapshotService
    {
        private static readonly Lazy<CctvSnapshotService> _instance = new Lazy<CctvSnapshotService>(() => new CctvSnapshotService());
        public static CctvSnapshotService Instance => _instance.Value;

        public async Task<string> CaptureSnapshotAsync(string itemCode, string itemName, AntiFraudConfig config = null)
        {
            // An explicit config wins, then the reader manager's anti-fraud settings, then
            // defaults, so config is never null below.
            config = config ?? RfidReaderManager.Instance.AntiFraudConfig ?? new AntiFraudConfig();
            // With capture switched off or no URL set, the method returns null without touching
            // the disk or the network.
            if (!config.CaptureCctvSnapshot || string.IsNullOrWhiteSpace(config.CctvCameraSnapshotUrl))
            {
                return null;
            }

            try
            {
                // An empty directory setting falls back to an EAS_Snapshots folder under the
                // user's local application data.
                string targetFolder = !string.IsNullOrWhiteSpace(config.SnapshotSaveDirectory) 
                    ? config.SnapshotSaveDirectory 
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "InventoryPlus", "EAS_Snapshots");
                
                if (!Directory.Exists(targetFolder))
                {
                    Directory.CreateDirectory(targetFolder);
                }

                // Splitting on invalid file-name characters and joining the pieces drops those
                // characters, so "A/B:1" becomes "AB1"; a blank code becomes UNKNOWN.
                string safeItemCode = string.IsNullOrWhiteSpace(itemCode) ? "UNKNOWN" : string.Concat(itemCode.Split(Path.GetInvalidFileNameChars()));
                string filename = $"EAS_{DateTime.Now:yyyyMMdd_HHmmss}_{safeItemCode}.jpg";
                string fullPath = Path.Combine(targetFolder, filename);

                using (HttpClientHandler handler = new HttpClientHandler())
                {
                    if (!string.IsNullOrWhiteSpace(config.CctvCameraUsername))
                    {
                        handler.Credentials = new System.Net.NetworkCredential(config.CctvCameraUsername, config.CctvCameraPassword ?? string.Empty);
                    }

                    using (HttpClient client = new HttpClient(handler))
                    {
                        // The timeout is at least two seconds, so a setting of 0 or 1 still waits
                        // 2 seconds.
                        client.Timeout = TimeSpan.FromSeconds(Math.Max(2, config.CctvTimeoutSeconds));
                        
                        var response = await client.GetAsync(config.CctvCameraSnapshotUrl).ConfigureAwait(false);
                        // A non-success status or an empty body falls through to the final null.
                        if (response.IsSuccessStatusCode)
                        {
                            byte[] bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                            if (bytes != null && bytes.Length > 0)
                            {
                                File.WriteAllBytes(fullPath, bytes);
                                return fullPath;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Timeouts, network errors and file errors are only written to debug output; the
                // caller just sees null.
                System.Diagnostics.Debug.WriteLine("[CCTV Snapshot Error] " + ex.Message);
            }

            return null;
        }

        public async Task<bool> TestConnectionAsync(string url, string user = "", string pass = "", int timeoutSec = 4)
        {
            if (string.IsNullOrWhiteSpace(url)) return false;
            try
            {
                using (HttpClientHandler handler = new HttpClientHandler())
                {
                    if (!string.IsNullOrWhiteSpace(user))
                    {
                        handler.Credentials = new System.Net.NetworkCredential(user, pass ?? string.Empty);
                    }
                    using (HttpClient client = new HttpClient(handler))
                    {
                        client.Timeout = TimeSpan.FromSeconds(Math.Max(2, timeoutSec));
                        var response = await client.GetAsync(url).ConfigureAwait(false);
                        // Any 2xx status counts as reachable and the body is not read; any
                        // exception, including a timeout, gives false.
                        return response.IsSuccessStatusCode;
                    }
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
