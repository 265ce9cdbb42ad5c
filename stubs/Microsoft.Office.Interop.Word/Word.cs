// Stand-in for Microsoft Word's COM interop assembly (Microsoft.Office.Interop.Word). There is no
// Word and no COM here: Type.GetTypeFromCLSID finds no class, so convertUseOffice returns false and
// PDFOfficeBack falls back to Aspose.Words. Only the types and members convertUseOffice uses.
namespace Microsoft.Office.Interop.Word
{
    public enum WdOpenFormat { wdOpenFormatAuto = 0 }

    public enum WdSaveFormat { wdFormatPDF = 17 }

    public enum WdSaveOptions { wdDoNotSaveChanges = 0 }

    public interface Application
    {
        Documents Documents { get; }
    }

    public interface Documents
    {
        Document Open(object FileName, object ConfirmConversions, object ReadOnly, object AddToRecentFiles,
            object PasswordDocument, object PasswordTemplate, object Revert, object WritePasswordDocument,
            object WritePasswordTemplate, object Format, object Encoding, object Visible);
    }

    public interface Document
    {
        void SaveAs2(object FileName, object FileFormat, object LockComments, object Password, object AddToRecentFiles,
            object WritePassword, object ReadOnlyRecommended, object EmbedTrueTypeFonts, object SaveNativePictureFormat,
            object SaveFormsData);

        void Close(ref object SaveChanges, object OriginalFormat, object RouteDocument);
    }
}
