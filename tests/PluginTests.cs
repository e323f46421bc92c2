/*
 * Checks that MEF composition of the plug-in type yields an IVisualPlugin whose image bytes begin
 * with the PNG signature, and that the date-range condition extension selects whole calendar days
 * in a real database. The second test opens its connection through DBHelper.Instance only after
 * constructing a plug-in with a connection string, so it depends on that order of calls.
 */
using System;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using Dapper;
using InventoryPlusPlugIn;
using Xunit;

namespace RfidJewellery.Tests
{
    // One class, so the tests that create plug-ins (each becomes RfidJewelleryPlugin.Instance) run
    // one after the other.
    public class PluginTests
    {
        [Fact]
        public void HostComposesPluginAsVisualPluginWithPngIcon()
        {
            // A TypeCatalog: an AssemblyCatalog would load the WPF views, which cannot load on Linux.
            using (var catalog = new TypeCatalog(typeof(RfidJewelleryPlugin)))
            using (var container = new CompositionContainer(catalog))
            {
                IVisualPlugin plugin = container.GetExportedValue<IVisualPlugin>();

                Assert.IsType<RfidJewelleryPlugin>(plugin);
                // These eight bytes are the fixed PNG file signature, so only the header is
                // compared and not the picture.
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A }, plugin.image.Take(8));
            }
        }

        [Fact]
        public void DateRangeTakesWholeFirstAndLastDayButNotTheDayAfter()
        {
            string dbFile = Path.Combine(Path.GetTempPath(), $"rfidjewellery-{Guid.NewGuid():N}.db");
            try
            {
                new RfidJewelleryPlugin { Connection = $"Data Source={dbFile};Pooling=False" };
                using (var conn = DBHelper.Instance.GetNewConnection())
                {
                    conn.Execute(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql")));
                    conn.Execute(@"INSERT INTO WorkOrder_header (ledger_type, ref_no, ref_dt) VALUES
                                   (25, 'A', '2026-03-04 23:59:59'), (25, 'B', '2026-03-05 00:00:00'),
                                   (25, 'C', '2026-03-07 23:30:00'), (25, 'D', '2026-03-08 00:00:00')");

                    // Trace: the range is 5 March 10:00 to 7 March 09:00, yet B at 00:00 on the
                    // 5th and C at 23:30 on the 7th are expected while A (4th, 23:59:59) and D
                    // (8th, 00:00) are not, so the times are dropped and each end is widened to
                    // its whole day.
                    string condition = new DateTime(2026, 3, 5, 10, 0, 0).ToDateRangeCondition("ref_dt", new DateTime(2026, 3, 7, 9, 0, 0));
                    var refs = conn.Query<string>("SELECT ref_no FROM WorkOrder_header WHERE " + condition + " ORDER BY ref_no");

                    Assert.Equal(new[] { "B", "C" }, refs);
                }
            }
            finally
            {
                // With Pooling=False, no pooled connection keeps the file open after the using
                // block, so the delete can go ahead.
                File.Delete(dbFile);
            }
        }
    }
}
