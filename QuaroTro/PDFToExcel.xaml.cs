/*
 * Collects PDF and image files into a list, lets the user pick an output folder and a sheet
 * layout, and converts the files to Excel workbooks. Files arrive through the file and folder
 * dialogs or through shell input, and each becomes a PdfFileItem whose PageIndex is a running
 * total that starts at 1 and adds the non-negative page counts of the items before it.
 * isEnableConvertNow allows conversion only when the output folder is rooted, the list is
 * non-empty and no element in the visual tree has a validation error. DoConvert blocks re-entry
 * and hands off to DoConvertAsync. When the server feature is enabled, DoConvertAsync sends all
 * items to the server; otherwise, after an OCR check, it runs a converter process once per PDF
 * inside a waiting dialog. The available page count is refreshed on load and after a purchase, and
 * a language change re-raises its display text.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace QuaroTro
{
    /// <summary>
    /// PDFToExcel.xaml 的互動邏輯
    /// Interaction logic for PDFToExcel.xaml
    /// </summary>
    public partial class PDFToExcel : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Bound as the list's ItemsSource, but a List raises no change notifications, so every
        /// add, remove or clear is followed by FileList.Items.Refresh().
        /// </summary>
        private List<PdfFileItem> items;
        /// <summary>
        /// Null means the count is unknown, and AvailablePagesText then shows the localized
        /// "unavailable" text.
        /// </summary>
        private long? availablePages;
        /// <summary>
        /// Re-entry guard for DoConvert, so a second click while a conversion runs is ignored.
        /// </summary>
        private bool _isConverting;

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Passing null (the default) tells WPF that every property changed, so all bindings,
        /// including isEnableConvertNow, are read again.
        /// </summary>
        protected void OnPropertyChanged(string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public Visibility ServerFeatureVisibility => OfficeConversionFeature.IsEnabled ? Visibility.Visible : Visibility.Collapsed;

        public string AvailablePagesText
        {
            get
            {
                // "N0" adds group separators and no decimals, following the current culture; for
                // example, 12345 shows as "12,345" under an English culture.
                return availablePages.HasValue
                    ? availablePages.Value.ToString("N0")
                    : LocalizationManager.GetString("Office_Unavailable");
            }
        }

        /// <summary>
        /// Constructor / 建構式
        /// </summary>
        public PDFToExcel()
        {
            InitializeComponent();
            items = new List<PdfFileItem>();
            FileList.ItemsSource = items;
            // AddShellFiles is the callback that receives files supplied through the helper, as
            // opposed to the Add buttons.
            FileListInputHelper.Attach(FileList, this, FileListInputKind.PdfAndImages, AddShellFiles);
            // These setters raise no notification, so the defaults are assigned before DataContext
            // is set and the first binding pass reads them.
            this.OutputFolder = "";
            this.SelectedConvertMode = 0;

            // IMPORTANT: set context last
            this.DataContext = this;
        }

        /// <summary>
        /// Removing the handler before adding it keeps a repeated Loaded event from subscribing
        /// twice; the text is raised at once so it follows the current language while the
        /// entitlement refresh is pending, and errors stay silent on load.
        /// </summary>
        private async void OfficePageLoaded(object sender, RoutedEventArgs e)
        {
            LocalizationManager.LanguageChanged -= OfficeLanguageChanged;
            LocalizationManager.LanguageChanged += OfficeLanguageChanged;
            OnPropertyChanged(nameof(AvailablePagesText));
            await OfficeConversionUi.RefreshEntitlementAsync(this, SetAvailablePages, showError: false);
        }

        /// <summary>
        /// Unsubscribes so the language event no longer calls into this control once it leaves the
        /// tree.
        /// </summary>
        private void OfficePageUnloaded(object sender, RoutedEventArgs e)
        {
            LocalizationManager.LanguageChanged -= OfficeLanguageChanged;
        }

        private void OfficeLanguageChanged(object sender, EventArgs e)
        {
            OnPropertyChanged(nameof(AvailablePagesText));
        }

        /// <summary>
        /// Does nothing when the server feature is off, and refreshes the page count, with errors
        /// shown, only when the purchase window returns true.
        /// </summary>
        private async void BuyMorePages(object sender, RoutedEventArgs e)
        {
            if (!OfficeConversionFeature.IsEnabled)
            {
                return;
            }
            if (OfficeConversionUi.ShowPurchaseWindow(this))
            {
                await OfficeConversionUi.RefreshEntitlementAsync(this, SetAvailablePages, showError: true);
            }
        }

        /// <summary>
        /// Callback used by every entitlement refresh and by server conversion to store the new
        /// count and update the displayed text.
        /// </summary>
        private void SetAvailablePages(long? value)
        {
            availablePages = value;
            OnPropertyChanged(nameof(AvailablePagesText));
        }

        /// <summary>
        /// Walks up the visual tree from current, including current itself, and returns the first
        /// element of type T, or null when the input is null or no ancestor matches.
        /// </summary>
        private static T FindAnchestor<T>(DependencyObject current) where T: DependencyObject
        {
            if (current == null)
            {
                return null;
            }

            do
            {
                if (current is T)
                {
                    return (T)current;
                }
                current = VisualTreeHelper.GetParent(current);
            } while (current != null);
            return null;
        }

        /// <summary>
        /// Double clock to open file
        /// 雙擊檔名，直接開啟檔案。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OpenFile(object sender, RoutedEventArgs e)
        {
            // OriginalSource is the innermost element that was clicked, so the walk climbs to the
            // ListViewItem that wraps the row.
            var row = FindAnchestor<ListViewItem>((DependencyObject)e.OriginalSource);
            if (row == null)
            {
                return;
            }
            FileItem theItem = FileList.ItemContainerGenerator.ItemFromContainer(row) as FileItem;
            if (theItem == null)
            {
                return;
            }
            // The path is quoted so a name with spaces stays one argument; Explorer then opens the
            // file with its associated program.
            Process.Start("explorer.exe", "\"" + theItem.FileName + "\"");
        }

        /// <summary>
        /// Open File Location
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void FileLocation(object sender, RoutedEventArgs e)
        {
            var row = FindAnchestor<ListViewItem>((DependencyObject)e.OriginalSource);
            if (row == null)
            {
                return;
            }
            FileItem theItem = FileList.ItemContainerGenerator.ItemFromContainer(row) as FileItem;
            if (theItem == null)
            {
                return;
            }
            // "/select," makes Explorer open the containing folder with the file highlighted.
            string argument = "/select, \"" + theItem.FileName + "\"";
            Process.Start("explorer.exe", argument);
        }

        /// <summary>
        /// Delete File
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DeleteFile(object sender, RoutedEventArgs e)
        {
            var row = FindAnchestor<ListViewItem>((DependencyObject)e.OriginalSource);
            if (row == null)
            {
                return;
            }
            PdfFileItem theItem = FileList.ItemContainerGenerator.ItemFromContainer(row) as PdfFileItem;
            if (theItem == null)
            {
                return;
            }
            // After the removal, PageIndex is renumbered from 1. For example, items of 3, -1
            // (unreadable) and 5 pages get 1, 4 and 4, because a negative count adds 0.
            items.Remove(theItem);
            // start from 1, total PageCount
            int cnt = 1;
            foreach (var item in items)
            {
                item.PageIndex = cnt;
                cnt += Math.Max(item.PageCount, 0);
            }
            FileList.Items.Refresh();
            // A null name refreshes every binding, so the convert button re-evaluates after the
            // list shrinks.
            OnPropertyChanged();
        }

        /// <summary>
        /// Choose OutPut Folder
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ChooseOutPutFolder(object sender, RoutedEventArgs e)
        {
            OpenFolderDialog dialog = new OpenFolderDialog();
            dialog.AddToRecent = false;
            dialog.Multiselect = false;
            bool? result = dialog.ShowDialog();
            // The folder is changed only when the dialog returns true, and OutputFolder raises no
            // notification by itself.
            if (result == true)
            {
                this.OutputFolder = dialog.FolderName;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Add files
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void AddFiles(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.DefaultExt = ".pdf";
            dialog.Filter = FileDialogFilters.PdfAndImages;
            // FilterIndex is 1-based, so this preselects the fifth entry of the PdfAndImages
            // filter string.
            dialog.FilterIndex = 5;
            dialog.Multiselect = true;
            bool? result = dialog.ShowDialog();
            if (result == true)
            {
                var filenames = dialog.FileNames;
                // start from 1, total pagecount
                int cnt = 1;
                foreach (var item in items)
                {
                    cnt += Math.Max(item.PageCount, 0);
                }
                foreach (var one in filenames)
                {
                    // Files with a page count of zero or less are still added, but they are
                    // colored red and add nothing to the running index.
                    int PageCount = PdfiumExtendLib.get_file_page_count(one, "");
                    PdfFileItem theItem = new PdfFileItem() {
                        FileName = one,
                        BackgroundColor = (PageCount <= 0) ?
                            new SolidColorBrush(System.Windows.Media.Colors.Red) : new SolidColorBrush(System.Windows.Media.Colors.White),
                        PageCount = PageCount,
                        PageIndex = cnt,
                        EndPage = PageCount,
                        StartPage = 1
                    };
                    cnt += Math.Max(PageCount, 0);
                    theItem.UpdateDateTime = System.IO.File.GetLastWriteTime(one);

                    // Insert the item in right position
                    items.Add(theItem);
                }
            }
            // Runs even when the dialog is cancelled, and only isEnableConvertNow is re-raised.
            FileList.Items.Refresh();
            OnPropertyChanged("isEnableConvertNow");
        }

        /// <summary>
        /// add folder, scan the supported files in it
        /// 增加掃描檔案的資料夾，只加入支援的檔案
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void AddFolder(object sender, RoutedEventArgs e)
        {
            OpenFolderDialog dialog = new OpenFolderDialog();
            dialog.AddToRecent = false;
            // Several folders can be chosen. Directory.GetFiles lists only each folder's top
            // level, so subfolders are not scanned.
            dialog.Multiselect = true;
            bool? result = dialog.ShowDialog();
            if (result == true)
            {
                // start from 1, Total PageCount
                int cnt = 1;
                foreach (var item in items)
                {
                    cnt += Math.Max(item.PageCount, 0);
                }
                var dirs = dialog.FolderNames;
                foreach (var dir in dirs)
                {
                    var files = Directory.GetFiles(dir);
                    foreach (var one in files)
                    {
                        if (FileListInputHelper.IsAllowedExtension(one, FileListInputKind.PdfAndImages))
                        {
                            int PageCount = PdfiumExtendLib.get_file_page_count(one, null);
                            // Unlike AddFiles, a file whose page count is zero or less is skipped
                            // here rather than listed in red.
                            if (PageCount <= 0)
                            {
                                continue;
                            }
                            PdfFileItem theItem = new PdfFileItem() {
                                FileName = one,
                                BackgroundColor = (PageCount == 0) ?
                                    new SolidColorBrush(System.Windows.Media.Colors.Red) : new SolidColorBrush(System.Windows.Media.Colors.White),
                                PageCount = PageCount,
                                PageIndex = cnt,
                                EndPage = PageCount,
                                StartPage = 1
                            };
                            cnt += PageCount;
                            theItem.UpdateDateTime = System.IO.File.GetLastWriteTime(one);

                            // Insert the item in right position
                            items.Add(theItem);
                        }
                    }
                }
                FileList.Items.Refresh();
                OnPropertyChanged();
            }
        }

        private void AddShellFiles(IReadOnlyList<FileListInputFile> files)
        {
            // The helper supplies each file's PageIndex to this factory, which builds the item
            // with the full page range and a background color set from the page count.
            FileListInputHelper.AppendItems(items, files, (file, pageIndex) => new PdfFileItem
            {
                FileName = file.FileName,
                BackgroundColor = (file.PageCount <= 0) ?
                    new SolidColorBrush(System.Windows.Media.Colors.Red) :
                    new SolidColorBrush(System.Windows.Media.Colors.White),
                PageCount = file.PageCount,
                PageIndex = pageIndex,
                EndPage = file.PageCount,
                StartPage = 1,
                UpdateDateTime = file.UpdateDateTime
            });

            FileList.Items.Refresh();
            OnPropertyChanged();
        }

        /// <summary>
        /// Is valid output folder
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void FolderChanged(object sender, TextChangedEventArgs e)
        {
            // Each edit of the folder text re-evaluates whether the convert button is enabled.
            OnPropertyChanged("isEnableConvertNow");
        }

        /// <summary>
        /// Create Output folder if not existed
        /// </summary>
        /// <param name="OutputFolder"></param>
        private void CheckExistOrCreate(string OutputFolder)
        {
            // CreateDirectory also creates any missing parent folders, and it throws on an invalid
            // path; that exception reaches DoConvert's catch.
            if (Directory.Exists(OutputFolder) == false)
            {
                Directory.CreateDirectory(OutputFolder);
            }
        }

        /// <summary>
        /// Enable convert button
        /// 當輸出檔名有設定過且有檔案後，才有轉換的動作
        /// </summary>
        public bool isEnableConvertNow
        {
            get
            {
                try
                {
                    // GetFullPath throws on null, empty or malformed paths, so the initial ""
                    // yields false. IsPathRooted then rejects relative paths: "C:\out" passes but
                    // "out" does not.
                    System.IO.Path.GetFullPath(OutputFolder);
                    if (System.IO.Path.IsPathRooted(OutputFolder) == false)
                    {
                        return false;
                    }
                }
                catch
                {
                    return false;
                }

                // 有檔案，且有輸出結果，且其檔名沒有錯誤發生
                if (items.Count > 0 && IsValid(this)==true)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// 輸出資料存放到什麼資料夾
        /// Output folder
        /// </summary>
        public string OutputFolder { get; set; }

        /// <summary>
        /// Clear files
        /// 清除檔名
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ClearFiles(object sender, RoutedEventArgs e)
        {
            items.Clear();
            FileList.Items.Refresh();
            OnPropertyChanged();
        }

        /// <summary>
        /// Check all item has no input error.
        /// 確定沒有任何輸入有錯誤的操作
        /// </summary>
        /// <param name="parent"></param>
        /// <returns></returns>
        public static bool IsValid(DependencyObject parent)
        {
            // A depth-first walk that stops at the first element with Validation.HasError set; an
            // element with no children counts as valid unless it has an error itself.
            if (parent == null) return true;
            if (Validation.GetHasError(parent))
                return false;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); ++i)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (IsValid(child) == false)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Walkthrough All Tree, and check no error
        /// 遞迴走過所有樹狀結構，確認沒有任何輸入有誤。
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        private static bool IsValidOld(DependencyObject obj)
        {
            // The dependency object is valid if it has no errors and all
            // of its children (that are dependency objects) are error-free.
            return !Validation.GetHasError(obj) &&
            LogicalTreeHelper.GetChildren(obj)
            .OfType<DependencyObject>()
            .All(IsValidOld);
        }

        /// <summary>
        /// call console exe (PDFOfficeBack.exe)
        /// 呼叫背景執行檔來跑轉檔動作。
        /// </summary>
        /// <param name="src"></param>
        /// <param name="obj"></param>
        /// <param name="startpage"></param>
        /// <param name="endpage"></param>
        /// <param name="mode"></param>
        private void callConsoleExe(string src, string obj, int startpage, int endpage, int mode)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo();
            // Location is empty when the assembly is bundled into a single-file app, so the base
            // directory is used instead. GetDirectoryName gives "C:\App" both from
            // "C:\App\QuaroTro.dll" and from "C:\App\".
            string exe = Assembly.GetExecutingAssembly().Location;
            if ("".Equals(exe))
            {
                exe = AppContext.BaseDirectory;
            }

            // 只支援原 exe 檔的執行。
            startInfo.FileName = System.IO.Path.GetDirectoryName(exe) + "\\publish\\PDFOfficeBack.exe";
            startInfo.WorkingDirectory = System.IO.Path.GetDirectoryName(exe) + "\\publish";
            // Only OUr own can call console mode exe
            if (mode == 0)
            {
                // Case Mode 0
                startInfo.ArgumentList.Add("PDFtoXLSX");
            }
            else
            {
                // PDFtoXLSX Mode 1
                startInfo.ArgumentList.Add("PDFtoXLSXMultiPage");
            }
            // ArgumentList quotes each entry separately, so source and output paths containing
            // spaces reach the converter intact; the order is mode, source, output, start page,
            // end page.
            startInfo.ArgumentList.Add(src);
            startInfo.ArgumentList.Add(obj);
            startInfo.ArgumentList.Add(startpage.ToString());
            startInfo.ArgumentList.Add(endpage.ToString());
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            // This blocks until the converter process exits. It runs inside the waiting dialog's
            // action, so files are converted one at a time in list order. A failed file ends the
            // run.
            using Process process = Process.Start(startInfo);
            process.WaitForExit();
            // A non-zero exit code throws, stopping the loop in DoConvertAsync; the message
            // carries the source path.
            if (process.ExitCode != 0)
            {
                throw new IOException(src + "\n" + LocalizationManager.GetString("Backend_ConversionFailed"));
            }
        }

        /// <summary>
        /// Convert Now!
        /// 開始執行轉檔
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void DoConvert(object sender, RoutedEventArgs e)
        {
            if (_isConverting)
            {
                return;
            }
            _isConverting = true;
            // Disabling the whole control blocks edits during the run, and the finally block
            // re-enables it even after an exception.
            IsEnabled = false;
            try
            {
                await DoConvertAsync();
            }
            catch (Exception ex)
            {
                UiHelpers.ShowErrorWithDetail(this, ex.Message);
            }
            finally
            {
                IsEnabled = true;
                _isConverting = false;
            }
        }

        private async Task DoConvertAsync()
        {
            // The folder is created before the empty-list check, so it exists even when nothing
            // gets converted.
            CheckExistOrCreate(OutputFolder);

            if (items.Count <= 0)
            {
                return;
            }

            if (OfficeConversionFeature.IsEnabled)
            {
                // The server route receives every item, images included, and updates the page
                // count through SetAvailablePages; the local route is then skipped.
                await OfficeConversionUi.RunServerConversionAsync(
                    this,
                    items,
                    OfficeConversionTarget.Excel,
                    SelectedConvertMode,
                    OutputFolder,
                    SetAvailablePages);
                return;
            }

            bool continueLocal = await OfficeOcrConversion.ShouldContinueLocalAsync(
                this,
                items,
                OfficeConversionTarget.Excel,
                SelectedConvertMode,
                OutputFolder);
            // The OCR check can end the run here, before any local work starts.
            if (!continueLocal)
            {
                return;
            }

            // Only PDFs go to the local converter; when none remain, the method returns without
            // showing any message.
            List<PdfFileItem> localItems = items.Where(item => OfficeOcrConversion.IsPdfFile(item.FileName)).ToList();
            if (localItems.Count == 0)
            {
                return;
            }

            Waiting theDialog = UiHelpers.CreateWaitingDialog();
            // Each file overwrites this, so after the loop it holds the path of the last workbook
            // named. convertedPathName holds the last one written, which the success dialog
            // selects in Explorer; none written is a failure.
            string? finalPathName = null;
            string? convertedPathName = null;
            // After ShowDialog returns, a non-empty Message is treated as failure; the error path
            // here relies on this action's exceptions ending up in that Message.
            theDialog.theAction = (() =>
            {
                foreach (var item in localItems)
                {
                    string src = item.FileName;
                    string outputFilename = OutputFolder;
                    // Remove the ending "\\" or "/" if it has
                    outputFilename = outputFilename.TrimEnd('\\');
                    outputFilename = outputFilename.TrimEnd('/');
                    // with "\\"
                    outputFilename += "\\";
                    finalPathName = outputFilename + System.IO.Path.GetFileNameWithoutExtension(item.FileName) + ".xlsx";
                    // Existing files are never overwritten: if report.xlsx exists, the next tries
                    // are report1.xlsx, then report2.xlsx, with no separator before the number.
                    int order = 1;
                    while (System.IO.Path.Exists(finalPathName))
                    {
                        finalPathName = outputFilename + System.IO.Path.GetFileNameWithoutExtension(item.FileName) + order.ToString() + ".xlsx";
                        order++;
                    }

                    int startpage = item.StartPage;
                    int endpage = item.EndPage;
                    // The range is clamped to the document: a start of 0 becomes 1, and an end of
                    // 12 in a 10-page file becomes 10. A file with zero or fewer pages ends below
                    // 1 and is skipped.
                    if (startpage < 1)
                    {
                        startpage = 1;
                    }
                    if (endpage > item.PageCount)
                    {
                        endpage = item.PageCount;
                    }
                    // Invalid Check
                    if (endpage < startpage)
                    {
                        continue;
                    }
                    callConsoleExe(src, finalPathName, startpage, endpage, SelectedConvertMode);
                    // Set only after the converter exits with code 0, so a skipped file never
                    // becomes the file selected on success.
                    convertedPathName = finalPathName;
                }
                // If every file was skipped, the run is reported as failed rather than showing a
                // success dialog with no file.
                if (convertedPathName == null)
                {
                    throw new IOException(LocalizationManager.GetString("Common_OperationFailed"));
                }

            });
            theDialog.ShowDialog();
            if (theDialog.Message != "")
            {
                if (System.Windows.Application.Current is App theApp)
                {
                    theApp.do_stat("PDFToExcel", theDialog.Message);
                }
                UiHelpers.ShowErrorWithDetail(this, theDialog.Message);
            }
            else
            {
                // REPORT OK cases count!
                if (System.Windows.Application.Current is App theApp)
                    theApp.do_stat("PDFToExcel", localItems.Count.ToString() + " Mode: " + mode_index2string(SelectedConvertMode));

                // Explorer opens on the last workbook written, with that file selected.
                string argument = "/select, \"" + convertedPathName + "\"";
                SuccessInfo theSuccess = new SuccessInfo(argument);
                theSuccess.ShowDialog();
            }
        }

        /// <summary>
        /// Page input changed,
        /// All Objects update
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PageInputChanged(object sender, TextChangedEventArgs e)
        {
            // Page-range edits refresh every binding, so validation changes re-evaluate the
            // convert button.
            OnPropertyChanged();
        }

        /// <summary>
        /// Select Convert Mode
        /// </summary>
        public int SelectedConvertMode { get; set; }

        private void ModeSelected(object sender, RoutedEventArgs e)
        {
            // The tag "single" selects mode 0, and any other or missing tag selects mode 1. The
            // value raises no notification and is read only when converting.
            if (!(sender is System.Windows.Controls.RadioButton selectedRadioButton))
            {
                return;
            }
            string tag = selectedRadioButton.Tag as string;
            switch (tag)
            {
                case "single":
                    SelectedConvertMode = 0;
                    break;

                default:
                    SelectedConvertMode = 1;
                    break;
            }
        }

        /// <summary>
        /// Open Site
        /// 開啟官方網站
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OpenSite(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // UseShellExecute must be true for a URL to open in the default browser, because on
            // .NET it defaults to false.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }

        /// <summary>
        /// Maps a mode to the label used in the statistics report; unknown values share the label
        /// of mode 0.
        /// </summary>
        internal static string mode_index2string(int format)
        {
            switch (format)
            {
                case 0:
                    return "All Pages in One Sheet";

                case 1:
                    return "One Sheet Per Page";

                default:
                    return "All Pages in One Sheet";
            }
        }

    }
}
