using System.Windows.Forms;
using DevExpress.Spreadsheet;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Base.Controls.Preview;
using DevExpress.XtraSpreadsheet;

namespace Elledex.Module.Win.Preview
{
    public class SpreadsheetPreviewHandler : WinPreviewHandlerBase
    {
        public const string SupportedFileExtensions = ".xls|.xlsx|.xlsm|.xlt|.xltx|.xltm";

        string filePath = string.Empty;

        public static string[] GetSupportedFileExtensions()
        {
            return SupportedFileExtensions.Split('|').Select(x => x.Trim()).ToArray();
        }

        public override Control CreatePreviewControl()
        {
            try
            {
                // Any load or conversion failure shows a "not supported" label instead of an
                // exception.
                return CreateSpreadsheetPreviewWithoutMacros();
            }
            catch
            {
                return CreateFallbackControl();
            }
        }

        /// <summary>
        /// Load the workbook into a separate buffer instance so the original file remains untouched.
        /// Replace all cell formulas in the buffer by their values (only raw values are kept), then
        /// save the workbook as .xlsx to a memory stream and open it in a SpreadsheetControl.
        /// </summary>
        private Control CreateSpreadsheetPreviewWithoutMacros()
        {
            using var bufferWorkbook = new Workbook();

            // Loading into a workbook that is never saved back leaves the source file unchanged.
            bufferWorkbook.LoadDocument(filePath);

            // Replace every cell formula in the buffer by its current value
            foreach (var worksheet in bufferWorkbook.Worksheets)
            {
                foreach (var cell in worksheet.GetUsedRange())
                {
                    if (cell.HasFormula)
                    {
                        // The value is read before the formula is cleared, because clearing it
                        // would also drop the computed result.
                        var value = cell.Value;

                        cell.Formula = string.Empty;
                        cell.Value = value;
                    }
                }
            }

            // Save the cleaned buffer as .xlsx, which cannot carry macros
            using var sanitizedFileStream = new MemoryStream();
            
            bufferWorkbook.SaveDocument(sanitizedFileStream, DocumentFormat.Xlsx);
            // Rewound so the control reads the saved workbook from its start.
            sanitizedFileStream.Position = 0;

            var spreadsheetControl = new SpreadsheetControl();

            // The stream is disposed when this method returns; the control has already loaded its
            // contents.
            spreadsheetControl.LoadDocument(sanitizedFileStream, DocumentFormat.Xlsx);

            return spreadsheetControl;
        }

        private static Control CreateFallbackControl()
        {
            return new LabelControl{Dock = DockStyle.Fill, AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal, Text = "Vorschau nicht unterstützt"};
        }


        public override bool Load(string file, DevExpress.Dialogs.Core.Items.ShellItem shellItem)
        {
            // The base result is ignored; success only depends on storing the path.
            base.Load(file, shellItem);

            try
            {
                filePath = file;
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
