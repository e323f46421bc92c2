/*
 * Holds one alert row's display values. SnapshotDisplay shows a photo link whenever a path is set,
 * while HasSnapshot also requires the file to exist on disk.
 */
using System.Data.Common;
using System.IO;
using System.Windows;
using DevExpress.Xpf.Core;
using Dapper;
using RfidJewellery.Drivers;
using RfidJewellery.Core;
using RfidJewellery.Services;

namespace RfidJewellery.Views
{
    public class EasGateEventViewModel
    {
        public string TimeString { get; set; }
        public string AlertType { get; set; }
        public string ItemCode { get; set; }
        public string ItemName { get; set; }
        public decimal GrossWeight { get; set; }
        public string Epc { get; set; }
        public string SnapshotPath { get; set; }
        public string SnapshotDisplay => !string.IsNullOrWhiteSpace(SnapshotPath) ? "📷 View Photo" : "—";
        /// <summary>
        /// Checks the disk on every read, so a deleted snapshot still shows the link but reports
        /// false here.
        /// </summary>
        public bool HasSnapshot => !string.IsNullOrWhiteSpace(SnapshotPath) && File.Exists(SnapshotPath);
    }
}
