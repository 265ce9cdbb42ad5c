/*
 * A dialog asking how to handle inputs that need OCR, bound to itself. Its title, messages, button
 * text and option visibility are all set once in the constructor. They depend on the OCR page
 * count, whether the balance is known, and whether the batch holds a PDF. Each button records its
 * option through Choose and closes the window with DialogResult true.
 */
using System.Globalization;
using System.Windows;

namespace QuaroTro
{
    public partial class OfficeOcrDialog : Window
    {
        public OfficeOcrDialog(Window owner, long ocrPages, bool entitlementKnown, bool hasPdf)
        {
            InitializeComponent();
            Owner = owner;
            Language = System.Windows.Markup.XmlLanguage.GetLanguage(CultureInfo.CurrentUICulture.IetfLanguageTag);
            FlowDirection = CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft
                ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            Title = LocalizationManager.GetString(hasPdf ? "Office_OcrTitle" : "Office_OcrImagesTitle");
            Message = LocalizationManager.GetString(
                hasPdf ? "Office_OcrMessage" : "Office_OcrImagesMessage");
            // The continue-locally option appears only when the batch has a PDF, matching the
            // caller, which returns hasPdf for that choice.
            LocalVisibility = hasPdf ? Visibility.Visible : Visibility.Collapsed;
            // The OCR button is hidden when no pages can be covered; its text is still formatted
            // even with a count of zero.
            OcrVisibility = ocrPages > 0 ? Visibility.Visible : Visibility.Collapsed;
            OcrButtonText = LocalizationManager.Format("Office_OcrUsePages", ocrPages);
            // Example: balance unknown gives the unavailable note; known with 8 pages gives the
            // page detail; known with 0 gives empty text.
            Detail = !entitlementKnown
                ? LocalizationManager.GetString("Office_OcrBalanceUnavailable")
                : ocrPages > 0
                    ? LocalizationManager.Format("Office_OcrPageDetail", ocrPages)
                    : string.Empty;
            DataContext = this;
        }

        public Visibility OcrVisibility { get; }
        public Visibility LocalVisibility { get; }
        public string Message { get; }
        public string OcrButtonText { get; }
        public string Detail { get; }
        /// <summary>
        /// Stays at its default value when the window is closed without pressing a button.
        /// </summary>
        internal OfficeOcrChoice Choice { get; private set; }

        void UseOcr(object sender, RoutedEventArgs e) => Choose(OfficeOcrChoice.UseOcr);
        void DownloadBrarevelPdf(object sender, RoutedEventArgs e) => Choose(OfficeOcrChoice.Download);
        void ContinueWithoutOcr(object sender, RoutedEventArgs e) => Choose(OfficeOcrChoice.ContinueWithoutOcr);

        void Choose(OfficeOcrChoice choice)
        {
            Choice = choice;
            DialogResult = true;
        }
    }
}
