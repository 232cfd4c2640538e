/*
 * Turns dynamic sales-invoice rows into an Excel workbook laid out for a purchase import, and
 * exposes this through a MEF-exported plugin. The host hands rows to Func, which names the file
 * from the first row and resolves the output folder. The folder comes from the plugin assembly's
 * own config setting "path", or else an export folder beside the assembly. Func then writes one
 * header row plus one worksheet row per item and saves the workbook. Any exception in that path is
 * written to the Windows event log instead of being rethrown, so callers see no failure.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.IO;
using InventoryPlusPlugIn;
using System.Linq;
using OfficeOpenXml;
using System.Diagnostics;
using System.Configuration;
using System.Globalization;

namespace SalesExportToPurchaseImport
{
    /// <summary>
    /// MEF discovers this class through the IVisualPlugin export, so the host needs no direct
    /// reference to it.
    /// </summary>
    [Export(typeof(IVisualPlugin))]
    public class SalesExportToPurchaseImportPlugin : INotifyPropertyChanged, IVisualPlugin, IDisposable
    {
        #region Private Variables
        private string _Name;
        private string _Connection;
        private string _ImagePath;
        #endregion

        #region Constructors
        public SalesExportToPurchaseImportPlugin()
        {
            // Name also serves as the event log name used when Func registers its event source.
            this.Name = "SalesCSVExportforPurcahseImport";
        }
        #endregion

        #region Public Methods
        public void Proc()
        {

        }
        #endregion

        #region Interface Implementation

        /// <summary>
        /// The setter only stores a differing value; no change notification is sent.
        /// </summary>
        public string Name
        {
            get { return _Name; }
            set
            {
                if (_Name != value)
                {
                    _Name = value;
                }
            }
        }

        public string Connection
        {
            get { return _Connection; }
            set
            {
                if (_Connection != value)
                {
                    _Connection = value;
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string ImagePath
        {
            get { return _ImagePath; }
            set
            {
                if (_ImagePath != value)
                {
                    _ImagePath = value;
                }
            }
        }

        public byte[] image
        {
            get { return null; }
        }

        public object GetView()
        {
            return null;
        }
        /// <summary>
        /// A new single-item list is built on each read, so callers can modify it without affecting
        /// later reads.
        /// </summary>
        public List<PluginType> Extention
        {
            get
            {
                return new List<PluginType>(new[] { PluginType.Import });
            }
        }

        private object _param;
        public object param
        {
            get
            {
                return _param;
            }
            set
            {
                _param = value;
            }
        }

        public int Permission
        {
            get { return 3; }
        }

        /// <summary>
        /// Only the parameterless GetView is usable; this overload throws on every call.
        /// </summary>
        public object GetView(object paramIn)
        {
            throw new NotSupportedException();
        }

        #endregion

        /// <summary>
        /// Each invalid file-name character is removed by Split and replaced by the "_" inserted by
        /// Join, so "a/b" becomes "a_b" and "a//b" becomes "a__b".
        /// </summary>
        public string GetSafeFilename(string filename)
        {

            return string.Join("_", filename.Split(Path.GetInvalidFileNameChars()));

        }
        /// <summary>
        /// Expects an indexable, enumerable collection whose items expose the member names read
        /// below; a missing member throws at run time and ends up in the event log.
        /// </summary>
        public void Func(dynamic rows)
        {
            try
            {
                // A null argument silently produces no file, while an empty collection fails at
                // rows[0] and is logged.
                if (rows == null)
                { return; }

                // The name is built from the first row only, for example billno 105, cust_name
                // "North Store" and company_name "Main Co" give "105-North_Store-Main_Co.xlsx".
                string filename = rows[0].billno.ToString() + "-" + rows[0].cust_name.Replace(" ", "_") + "-" + rows[0].company_name.Replace(" ", "_") + ".xlsx";

                string outputPath = GetAppSetting("path");

                // GetAppSetting returns an empty string rather than null when the key is missing,
                // so the empty check is the one that applies.
                if (outputPath == null || outputPath == "")
                {
                    // The trailing separator keeps the later Path.Combine treating "export" as a
                    // folder.
                    outputPath = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), @"export\");
                }
                if (!Directory.Exists(outputPath))
                {
                    Directory.CreateDirectory(outputPath);
                }
                // Only the file name is sanitised here, not the configured folder path.
                outputPath = Path.Combine(outputPath, GetSafeFilename(filename));

                using (ExcelPackage excel = new ExcelPackage())
                {
                    // Every later cell write looks the sheet up by this exact name, so renaming it
                    // here means changing each lookup too.
                    excel.Workbook.Worksheets.Add("SalesInvoice");

                    excel.Workbook.Worksheets["SalesInvoice"].Cells["A1"].Value = "Product Name";

                    excel.Workbook.Worksheets["SalesInvoice"].Cells["B1"].Value = "Batch No";

                    excel.Workbook.Worksheets["SalesInvoice"].Cells["C1"].Value = "Batch Date";

                    excel.Workbook.Worksheets["SalesInvoice"].Cells["D1"].Value = "Expire Date";

                    excel.Workbook.Worksheets["SalesInvoice"].Cells["E1"].Value = "MRP";

                    excel.Workbook.Worksheets["SalesInvoice"].Cells["F1"].Value = "Landing Cost";

                    excel.Workbook.Worksheets["SalesInvoice"].Cells["G1"].Value = "Rate";

                    excel.Workbook.Worksheets["SalesInvoice"].Cells["H1"].Value = "Quantity";

                    excel.Workbook.Worksheets["SalesInvoice"].Cells["I1"].Value = "Free Qty";

                    excel.Workbook.Worksheets["SalesInvoice"].Cells["J1"].Value = "Discount";

                    excel.Workbook.Worksheets["SalesInvoice"].Cells["K1"].Value = "Unit";

                    excel.Workbook.Worksheets["SalesInvoice"].Cells["L1"].Value = "CGST %";

                    excel.Workbook.Worksheets["SalesInvoice"].Cells["M1"].Value = "SGST %";

                    excel.Workbook.Worksheets["SalesInvoice"].Cells["N1"].Value = "IGST %";

                    excel.Workbook.Worksheets["SalesInvoice"].Cells["O1"].Value = "Invoice No";
                    excel.Workbook.Worksheets["SalesInvoice"].Cells["P1"].Value = "Invoice Date";
                    excel.Workbook.Worksheets["SalesInvoice"].Cells["Q1"].Value = "Vendor Name";

                    excel.Workbook.Worksheets["SalesInvoice"].Cells["R1"].Value = "Location";

                    excel.Workbook.Worksheets["SalesInvoice"].Cells["S1"].Value = "Selling Rate";

                    // Row 1 holds the headers, so data starts at row 2.
                    long row = 2;

                    foreach (var item in rows)
                    {
                        decimal qty = 0;
                        decimal discount = 0;
                        // A failed conversion is swallowed, leaving any value that still defaults
                        // to 0; if qty converts but discount does not, the amount below becomes 0.
                        try
                        {
                            if (item.qty != null)
                            {
                                qty = Convert.ToDecimal(item.qty);
                            }
                            if (item.qty != null)
                            {
                                discount = Convert.ToDecimal(item.discount);
                            }

                        }
                        catch { }
                        // The Discount column receives quantity times per-unit discount, for
                        // example qty 4 and discount 2.5 give 10.
                        decimal amount = qty * discount;

                        excel.Workbook.Worksheets["SalesInvoice"].Cells["A" + row].Value = item.item_name;

                        excel.Workbook.Worksheets["SalesInvoice"].Cells["B" + row].Value = item.batch_no;

                        excel.Workbook.Worksheets["SalesInvoice"].Cells["C" + row].Value = item.batch_date;

                        excel.Workbook.Worksheets["SalesInvoice"].Cells["D" + row].Value = item.expire_date;

                        excel.Workbook.Worksheets["SalesInvoice"].Cells["E" + row].Value = item.mrp;

                        excel.Workbook.Worksheets["SalesInvoice"].Cells["F" + row].Value = item.landing_cost;

                        excel.Workbook.Worksheets["SalesInvoice"].Cells["G" + row].Value = item.landing_cost;

                        excel.Workbook.Worksheets["SalesInvoice"].Cells["H" + row].Value = item.qty;

                        excel.Workbook.Worksheets["SalesInvoice"].Cells["I" + row].Value = item.qty_free;

                        excel.Workbook.Worksheets["SalesInvoice"].Cells["J" + row].Value = amount;

                        excel.Workbook.Worksheets["SalesInvoice"].Cells["K" + row].Value = item.unit_type;

                        excel.Workbook.Worksheets["SalesInvoice"].Cells["L" + row].Value = item.tax_per;

                        excel.Workbook.Worksheets["SalesInvoice"].Cells["M" + row].Value = item.sec_tax_per;

                        excel.Workbook.Worksheets["SalesInvoice"].Cells["N" + row].Value = item.inter_tax_per;

                        excel.Workbook.Worksheets["SalesInvoice"].Cells["O" + row].Value = item.billno;
                        excel.Workbook.Worksheets["SalesInvoice"].Cells["P" + row].Value = item.billdt;
                        excel.Workbook.Worksheets["SalesInvoice"].Cells["Q" + row].Value = item.cust_name;

                        // Location is written as the text "1" on every row, not taken from the
                        // item.
                        excel.Workbook.Worksheets["SalesInvoice"].Cells["R" + row].Value = "1";

                        excel.Workbook.Worksheets["SalesInvoice"].Cells["S" + row].Value = item.rate;

                        // Date columns use the current UI culture's short date pattern, so the
                        // same data can display differently on machines with other regional
                        // settings.
                        excel.Workbook.Worksheets["SalesInvoice"].Cells["C" + row].Style.Numberformat.Format =
                                           CultureInfo.CurrentUICulture.DateTimeFormat.ShortDatePattern;
                        excel.Workbook.Worksheets["SalesInvoice"].Cells["D" + row].Style.Numberformat.Format =
                                           CultureInfo.CurrentUICulture.DateTimeFormat.ShortDatePattern;

                        excel.Workbook.Worksheets["SalesInvoice"].Cells["P" + row].Style.Numberformat.Format =
                                           CultureInfo.CurrentUICulture.DateTimeFormat.ShortDatePattern;

                        row++;
                    }

                    // Saving overwrites any existing file with the same name, so re-exporting one
                    // bill replaces its earlier workbook.
                    excel.SaveAs(new FileInfo(outputPath));
                }
            }
            catch (Exception ex)
            {
                string sSource;
                string sLog;
                string sEvent;

                sSource = "InventoryPlus";
                sLog = Name;
                sEvent = ex.Message;

                // On first use the source "InventoryPlus" is registered under a log named after
                // this plugin's Name.
                if (!EventLog.SourceExists(sSource))
                { EventLog.CreateEventSource(sSource, sLog); }

                EventLog.WriteEntry(sSource, sEvent);
                EventLog.WriteEntry(sSource, sEvent, EventLogEntryType.Warning, 234);
            }
        }

        /// <summary>
        /// Reads from the config file of the assembly that contains this class, not from the host
        /// executable's config.
        /// </summary>
        private string GetAppSetting(string key)
        {
            Configuration config =
                 ConfigurationManager.OpenExeConfiguration(
                 GetType().Assembly.Location);
            KeyValueConfigurationElement setting =
                 config.AppSettings.Settings[key];
            // A missing key and an empty value are treated the same, both yielding an empty
            // string.
            if (setting != null)
            {
                string result = setting.Value;
                if (!String.IsNullOrEmpty(result))
                    return result;
            }
            return String.Empty;
        }

        public void Dispose()
        {

        }

        public event EventHandler<PluginEventArgs> RaisePluginEvent;
    }
}
