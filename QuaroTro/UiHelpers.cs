/*
 * Builds localized file-dialog filter strings and shows error message boxes with localized text.
 * Every text is read through LocalizationManager at call time, so results follow the current
 * language.
 */
using System.Windows;

namespace QuaroTro
{
    /// <summary>
    /// Each property returns a dialog Filter string made of description|pattern pairs joined by |,
    /// with several patterns in one pair separated by ;. For example, PdfOnly gives the localized
    /// label followed by |*.pdf, and each string is rebuilt on every read.
    /// </summary>
    internal static class FileDialogFilters
    {
        public static string PdfOnly => $"{LocalizationManager.GetString("Common_FilterPdfFiles")}|*.pdf";

        public static string PdfDocuments => $"{LocalizationManager.GetString("Common_FilterPdfDocuments")}|*.pdf";

        public static string ImagesOnly =>
            $"{LocalizationManager.GetString("Common_FilterJpgFiles")}|*.jpg|" +
            $"{LocalizationManager.GetString("Common_FilterPngFiles")}|*.png|" +
            $"{LocalizationManager.GetString("Common_FilterAllImageFiles")}|*.jpg;*.png;*.jpeg;*.tif;*.tiff;*.gif;*.bmp";

        public static string PdfAndImages =>
            $"{LocalizationManager.GetString("Common_FilterJpgFiles")}|*.jpg|" +
            $"{LocalizationManager.GetString("Common_FilterPdfFiles")}|*.pdf|" +
            $"{LocalizationManager.GetString("Common_FilterPngFiles")}|*.png|" +
            $"{LocalizationManager.GetString("Common_FilterAllImageFiles")}|*.jpg;*.png;*.jpeg;*.tif;*.tiff;*.gif;*.bmp|" +
            $"{LocalizationManager.GetString("Common_FilterPdfAndImageFiles")}|*.jpg;*.pdf;*.png;*.jpeg;*.tif;*.tiff;*.gif;*.bmp";
    }

    internal static class UiHelpers
    {
        public static Waiting CreateWaitingDialog()
        {
            return new Waiting(LocalizationManager.GetString("Common_Processing"));
        }

        /// <summary>
        /// Uses the window that contains owner as the message box owner.
        /// </summary>
        public static void ShowError(DependencyObject owner, string message)
        {
            MessageBox.Show(
                Window.GetWindow(owner),
                message,
                LocalizationManager.GetString("Common_ErrorTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }

        public static void ShowError(Window owner, string message)
        {
            MessageBox.Show(
                owner,
                message,
                LocalizationManager.GetString("Common_ErrorTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }

        public static void ShowErrorWithDetail(DependencyObject owner, string detail)
        {
            // Null, empty or whitespace detail gets the generic failure text instead of being
            // placed empty into the detail template.
            if (string.IsNullOrWhiteSpace(detail))
            {
                ShowError(owner, LocalizationManager.GetString("Common_OperationFailed"));
                return;
            }

            ShowError(owner, LocalizationManager.Format("Common_ErrorWithDetail", detail));
        }

        /// <summary>
        /// Same rule as the DependencyObject overload, but the window is passed straight through as
        /// owner.
        /// </summary>
        public static void ShowErrorWithDetail(Window owner, string detail)
        {
            if (string.IsNullOrWhiteSpace(detail))
            {
                ShowError(owner, LocalizationManager.GetString("Common_OperationFailed"));
                return;
            }

            ShowError(owner, LocalizationManager.Format("Common_ErrorWithDetail", detail));
        }
    }
}
