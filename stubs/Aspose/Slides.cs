// Stand-in for Aspose.Slides: a .pptx presentation saved as PDF.
namespace Aspose.Slides
{
    public sealed class Presentation
    {
        private readonly string fileName;

        public Presentation(string fileName)
        {
            this.fileName = fileName;
        }

        public void Save(string fileName, Export.SaveFormat format) =>
            throw new NotSupportedException("Saving presentations as PDF is not implemented yet.");
    }
}

namespace Aspose.Slides.Export
{
    public enum SaveFormat { Pdf }
}
