/*
 * Tests the sales-bill export plug-in end to end: each test loads it through MEF from the folder
 * its assembly sits in, feeds it rows built as ExpandoObjects, then opens the workbook it wrote
 * with EPPlus and checks cells. The constructor points the plug-in's "path" setting at a fresh
 * temp folder and sends the event log there; Dispose resets the setting and deletes the folder.
 * The test expects the workbook's name to be built from the bill number, customer and company,
 * with the company's slash turned into an underscore.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.Configuration;
using System.Diagnostics;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Linq;
using InventoryPlusPlugIn;
using OfficeOpenXml;
using SalesExportToPurchaseImport;
using Xunit;

namespace SalesExportToPurchaseImport.Tests
{
    // One class: the tests change the plug-in's dll.config and the event log folder, so they never run side by side.
    public class PluginTests : IDisposable
    {
        const string FileName = "77-Sree_Medicals-City_Pharma.xlsx";
        static readonly string PluginDll = typeof(SalesExportToPurchaseImportPlugin).Assembly.Location;
        static readonly string PluginFolder = Path.GetDirectoryName(PluginDll);
        readonly string temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Nothing here creates this folder, so a passing export shows the plug-in creates it.
        /// </summary>
        string Configured => Path.Combine(temp, "out", "missing");

        public PluginTests()
        {
            // Mono reads this variable and keeps event log entries as files under that folder,
            // which the logging test can then inspect.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(temp, "eventlog"));
            SetPath(Configured);
        }

        public void Dispose()
        {
            SetPath("");
            if (Directory.Exists(temp)) Directory.Delete(temp, true);
        }

        static void SetPath(string value)
        {
            // Opens the plug-in's own dll.config; the "path" key must already exist, or the
            // indexer returns null and the assignment throws.
            var config = ConfigurationManager.OpenExeConfiguration(PluginDll);
            config.AppSettings.Settings["path"].Value = value;
            config.Save();
        }

        static IVisualPlugin LoadPlugin()
        {
            // Each call builds a new container, so every test gets a fresh plug-in instance;
            // Single throws unless the folder exports exactly one IVisualPlugin.
            var container = new CompositionContainer(new DirectoryCatalog(PluginFolder));
            return container.GetExportedValues<IVisualPlugin>().Single();
        }

        static ExpandoObject Row(string item, object qty, object discount)
        {
            dynamic row = new ExpandoObject();
            row.billno = 77; row.billdt = new DateTime(2026, 12, 1); row.cust_name = "Sree Medicals"; row.company_name = "City/Pharma";
            row.item_name = item; row.batch_no = "B1"; row.batch_date = new DateTime(2026, 11, 1); row.expire_date = new DateTime(2028, 10, 31);
            row.mrp = 30m; row.landing_cost = 21.5m; row.rate = 25m; row.qty = qty; row.qty_free = 1; row.discount = discount;
            row.unit_type = "Strip"; row.tax_per = 6m; row.sec_tax_per = 6m; row.inter_tax_per = 12m;
            return row;
        }

        static ExcelWorksheet Export(string folder, params ExpandoObject[] rows)
        {
            LoadPlugin().Func(rows.ToList());
            var file = new FileInfo(Path.Combine(folder, FileName));
            Assert.True(file.Exists, file.FullName);
            // Yields null if the workbook has no sheet named "SalesInvoice".
            return new ExcelPackage(file).Workbook.Worksheets["SalesInvoice"];
        }

        [Fact]
        public void LoadsThroughMefAsAnImportPlugin()
        {
            var plugin = LoadPlugin();
            Assert.Equal("SalesCSVExportforPurcahseImport", plugin.Name);
            Assert.Contains(PluginType.Import, plugin.Extention);
        }

        [Fact]
        public void ExportsTheBillAsAPurchaseImportWorkbook()
        {
            var sheet = Export(Configured, Row("Paracetamol", 10, 0.5m), Row("Syrup", 4, 2m));
            Assert.Equal("Product Name", sheet.Cells["A1"].Value);
            Assert.Equal("Rate", sheet.Cells["G1"].Value);
            Assert.Equal("Selling Rate", sheet.Cells["S1"].Value);
            Assert.Equal("Syrup", sheet.Cells["A3"].Value);
            // Column J is quantity times discount: 10 × 0.5 = 5 here, and 4 × 2 = 8 for the second
            // row.
            Assert.Equal(5m, Convert.ToDecimal(sheet.Cells["J2"].Value));
            Assert.Equal(8m, Convert.ToDecimal(sheet.Cells["J3"].Value));
            Assert.Equal(21.5m, Convert.ToDecimal(sheet.Cells["G2"].Value));
            Assert.Equal(25m, Convert.ToDecimal(sheet.Cells["S2"].Value));
            // The free quantity is written as text, so the integer 1 shows up as the string "1".
            Assert.Equal("1", sheet.Cells["R2"].Value);
            Assert.Equal("Sree Medicals", sheet.Cells["Q2"].Value);
            Assert.Equal(new DateTime(2028, 10, 31), sheet.Cells["D2"].GetValue<DateTime>());
            var shortDate = CultureInfo.CurrentUICulture.DateTimeFormat.ShortDatePattern;
            foreach (var cell in new[] { "C2", "D2", "P2" })
                Assert.Equal(shortDate, sheet.Cells[cell].Style.Numberformat.Format);
            // Two rows fill rows 2 and 3 under the header, so row 4 stays empty.
            Assert.Null(sheet.Cells["A4"].Value);

            var again = Export(Configured, Row("Aspirin", 1, 0m));
            Assert.Equal("Aspirin", again.Cells["A2"].Value);
            // A second export to the same name replaces the workbook instead of adding rows.
            Assert.Null(again.Cells["A3"].Value);
        }

        [Fact]
        public void DiscountIsZeroWhenQuantityIsMissingOrNotANumber()
        {
            var sheet = Export(Configured, Row("NoQty", null, 3m), Row("BadQty", "ten", 3m));
            Assert.Equal(0m, Convert.ToDecimal(sheet.Cells["J2"].Value));
            Assert.Equal(0m, Convert.ToDecimal(sheet.Cells["J3"].Value));
            // Column H keeps the raw quantity even when it cannot be used in the discount.
            Assert.Equal("ten", sheet.Cells["H3"].Value);
        }

        [Fact]
        public void WritesToExportBesideThePluginWhenNoPathIsSet()
        {
            SetPath("");
            // With an empty setting the plug-in writes to an export folder beside its dll;
            // deleting the old file first keeps the existence check meaningful.
            var folder = Path.Combine(PluginFolder, @"export\");
            File.Delete(Path.Combine(folder, FileName));
            Assert.Equal("Paracetamol", Export(folder, Row("Paracetamol", 1, 0m)).Cells["A2"].Value);
        }

        [Fact]
        public void LogsAFailedExportTwiceAndANullBillNotAtAll()
        {
            var plugin = LoadPlugin();
            plugin.Func(null);
            // A null bill writes no entry at all, so the log folder is never created.
            Assert.False(Directory.Exists(Path.Combine(temp, "eventlog")));
            // An empty bill throws an index error inside the plug-in, which logs it twice: first
            // as Information, then as a Warning with event id 234.
            plugin.Func(new List<ExpandoObject>());
            var entries = new EventLog(plugin.Name).Entries.Cast<EventLogEntry>().OrderBy(e => e.Index).ToList();
            Assert.Equal(2, entries.Count);
            Assert.All(entries, e => Assert.Equal("InventoryPlus", e.Source));
            Assert.All(entries, e => Assert.Contains("Index was out of range", e.Message));
            Assert.Equal(EventLogEntryType.Information, entries[0].EntryType);
            Assert.Equal(EventLogEntryType.Warning, entries[1].EntryType);
            Assert.Equal(234, entries[1].InstanceId);
        }
    }
}
