// Part of the Aspose.Cells stand-in: a workbook loaded from an .xlsx file and saved as PDF.
namespace Aspose.Cells
{
    public sealed partial class Workbook
    {
        public Workbook(string fileName) =>
            throw new NotSupportedException("Opening XLSX workbooks is not implemented yet.");

        private void SavePdf(string fileName) =>
            throw new NotSupportedException("Saving workbooks as PDF is not implemented yet.");
    }
}
