using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace QuaroTro
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The language list starts with the system language, followed by every language
        /// LocalizationManager offers; the entry in use is selected before the selection handler
        /// is attached, so opening the window changes no setting.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            // The culture was applied before this window existed, so it is taken over here.
            Language = System.Windows.Markup.XmlLanguage.GetLanguage(CultureInfo.CurrentUICulture.IetfLanguageTag);
            FlowDirection = CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft
                ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

            var systemLanguage = new ComboBoxItem();
            systemLanguage.SetBinding(ContentControl.ContentProperty, LocBinding("MainWindow_SystemLanguage"));
            LanguageBox.Items.Add(systemLanguage);
            LanguageBox.SelectedItem = systemLanguage;
            foreach (var language in LocalizationManager.GetSupportedLanguages())
            {
                var item = new ComboBoxItem { Content = language.DisplayName, Tag = language.LanguageKey };
                LanguageBox.Items.Add(item);
                if (!LocalizationManager.UsesSystemLanguage && language.LanguageKey == LocalizationManager.CurrentLanguage)
                {
                    LanguageBox.SelectedItem = item;
                }
            }
            LanguageBox.SelectionChanged += LanguageSelected;
        }

        /// <summary>
        /// The same one-way indexer binding LocExtension makes, so text set from code follows a
        /// language change too.
        /// </summary>
        static Binding LocBinding(string key)
        {
            return new Binding($"[{key}]") { Source = LocalizationManager.Observable, Mode = BindingMode.OneWay };
        }

        void LanguageSelected(object sender, SelectionChangedEventArgs e)
        {
            if (LanguageBox.SelectedItem is ComboBoxItem { Tag: string languageKey })
            {
                LocalizationManager.SetLanguage(languageKey);
            }
            else
            {
                LocalizationManager.UseSystemLanguage();
            }
        }

        /// <summary>
        /// Each tool has one tab: choosing it again selects the open tab. The button's Tag names
        /// the tool, and MainWindow_ plus that name is the key of its title.
        /// </summary>
        void OpenTool(object sender, RoutedEventArgs e)
        {
            string tool = (string)((FrameworkElement)sender).Tag;
            foreach (TabItem open in Tabs.Items)
            {
                if (Equals(open.Tag, tool))
                {
                    Tabs.SelectedItem = open;
                    return;
                }
            }

            UserControl view = tool switch
            {
                "PDFToWord" => new PDFToWord(),
                "PDFToExcel" => new PDFToExcel(),
                "PDFToPPT" => new PDFToPPT(),
                "PDFToEPub" => new PDFToEPub(),
                "PDFToHtml" => new PDFToHtml(),
                "PDFToImages" => new PDFToImages(),
                "ImagesToPdfs" => new ImagesToPdfs(),
                "PDFSplit" => new PDFSplit(),
                "ExtractPdfTables" => new ExtractPdfTablesView(),
                "PDFToXPS" => new XpsConversionView(true),
                "XPSToPDF" => new XpsConversionView(false),
                // PDF in, PDF out, except EPubToPDF, which takes EPUB files.
                "AddWaterMark" or "RemoveWaterMark" or "OptimizeFileSize" or "EPubToPDF" => new BackendPdfTools(tool),
                _ => throw new ArgumentOutOfRangeException(nameof(sender), tool, null)
            };

            var header = new CloseableHeader();
            header.label_TabTitle.SetBinding(ContentControl.ContentProperty, LocBinding("MainWindow_" + tool));
            var tab = new TabItem { Header = header, Content = view, Tag = tool };
            header.button_close.Click += (_, _) => Tabs.Items.Remove(tab);
            Tabs.Items.Add(tab);
            Tabs.SelectedItem = tab;
        }
    }
}
