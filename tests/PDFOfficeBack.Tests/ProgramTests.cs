using Aspose.Pdf;

namespace PDFOfficeBack.Tests;

public class ProgramTests
{
    [Fact]
    public void MainRefusesEveryCommandOnTheLicence()
    {
        var folder = TestFiles.NewFolder();
        var source = TestFiles.NumberedPdf(folder, 2);
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        int exitCode;
        try
        {
            exitCode = (int)typeof(Program).GetMethod("Main", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                .Invoke(null, new object[] { new[] { "PDFToDOCX", source, Path.Combine(folder, "out.docx") } });
        }
        finally
        {
            Console.SetOut(console);
        }

        Assert.Equal(-1, exitCode);
        Assert.StartsWith("Error: ", output.ToString());
        Assert.False(File.Exists(Path.Combine(folder, "out.docx")));
    }

    [Fact]
    public void SelectPageFromPdfDocumentKeepsTheRangeInOrder()
    {
        var folder = TestFiles.NewFolder();
        using var document = new Document(TestFiles.NumberedPdf(folder, 10), "");

        Program.SelectPageFromPdfDocument(document, 3, 5);
        var target = Path.Combine(folder, "selected.pdf");
        document.Save(target);

        Assert.Equal(new[] { "Page 3", "Page 4", "Page 5" }, TestFiles.PageTexts(target));
    }

    [Fact]
    public void SelectPageFromPdfDocumentKeepsFromTheStartPageToTheLastForAnEndOfMinusOne()
    {
        var folder = TestFiles.NewFolder();
        using var document = new Document(TestFiles.NumberedPdf(folder, 10), "");

        Program.SelectPageFromPdfDocument(document, 8, -1);
        var target = Path.Combine(folder, "selected.pdf");
        document.Save(target);

        Assert.Equal(new[] { "Page 8", "Page 9", "Page 10" }, TestFiles.PageTexts(target));
    }

    [Theory]
    [InlineData(1, -1)]
    [InlineData(0, 3)]
    [InlineData(4, 2)]
    [InlineData(2, 11)]
    public void SelectPageFromPdfDocumentKeepsEveryPageForAnInvalidRange(int start, int end)
    {
        var folder = TestFiles.NewFolder();
        using var document = new Document(TestFiles.NumberedPdf(folder, 10), "");

        Program.SelectPageFromPdfDocument(document, start, end);

        Assert.Equal(10, document.Pages.Count);
    }
}
