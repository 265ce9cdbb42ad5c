// Stand-in for the licence classes of Aspose.Pdf, Aspose.Words, Aspose.Cells and Aspose.Slides.
// No licence can be had here, so SetLicense always refuses: the check in PDFOfficeBack stays in force.
namespace Aspose.Pdf
{
    public class License
    {
        public void SetLicense(string licenseName) =>
            throw new InvalidOperationException($"Cannot find license '{licenseName}'. No licence is available for this replacement library.");
    }
}

namespace Aspose.Words
{
    public class License
    {
        public void SetLicense(string licenseName) => new Aspose.Pdf.License().SetLicense(licenseName);
    }
}

namespace Aspose.Cells
{
    public class License
    {
        public void SetLicense(string licenseName) => new Aspose.Pdf.License().SetLicense(licenseName);
    }
}

namespace Aspose.Slides
{
    public class License
    {
        public void SetLicense(string licenseName) => new Aspose.Pdf.License().SetLicense(licenseName);
    }
}
