// Part of the Aspose stand-in: watermark artifacts written into and read from a page's content.
namespace Aspose.Pdf
{
    public class Artifact
    {
        public enum ArtifactSubtype { Undefined, Pagination, Layout, Page, Background, Watermark }

        public ArtifactSubtype Subtype { get; internal set; }
    }

    public sealed class WatermarkArtifact : Artifact
    {
        public WatermarkArtifact()
        {
            Subtype = ArtifactSubtype.Watermark;
        }

        public double Opacity { get; set; } = 1;

        public bool IsBackground { get; set; }

        public HorizontalAlignment ArtifactHorizontalAlignment { get; set; }

        public VerticalAlignment ArtifactVerticalAlignment { get; set; }

        public Point Position { get; set; }

        public void SetImage(string imageFile) =>
            throw new NotSupportedException("Watermark images are not implemented yet.");
    }

    public sealed class ArtifactCollection
    {
        public int Count => 0;

        public Artifact this[int index] => throw new NotSupportedException("Reading artifacts is not implemented yet.");

        public void Add(Artifact artifact) =>
            throw new NotSupportedException("Adding artifacts is not implemented yet.");

        public void Delete(int index) =>
            throw new NotSupportedException("Deleting artifacts is not implemented yet.");
    }

    public sealed partial class Page
    {
        public ArtifactCollection Artifacts { get; } = new();
    }
}

namespace Aspose.Pdf.Devices
{
    /// <summary>Page rendering; filled by the watermark work.</summary>
    internal static class DevicesNamespace
    {
    }
}
