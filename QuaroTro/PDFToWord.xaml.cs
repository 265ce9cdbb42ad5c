/*
 * Lets the user build a list of PDF and image files, pick an output folder and a Word mode, and
 * convert the list to .docx files. Files come in through dialogs or FileListInputHelper, and each
 * becomes a PdfFileItem whose PageIndex is its running page offset across the list. When
 * OfficeConversionFeature is enabled, conversion uses the server flow. Otherwise, once
 * OfficeOcrConversion agrees, it runs PDFOfficeBack.exe once per PDF inside a Waiting dialog and
 * opens SuccessInfo on success. Readiness to convert is exposed as isEnableConvertNow, which the
 * handlers re-evaluate by raising PropertyChanged.
 */
using Microsoft.Win32;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace QuaroTro
{
    public partial class PDFToWord : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Calling this with no name raises PropertyChanged with null, which WPF bindings treat as
        /// every property having changed. Several handlers below rely on that to re-evaluate
        /// isEnableConvertNow and the other bound values together.
        /// </summary>
        protected void OnPropertyChanged(string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Plain list used as FileList.ItemsSource. It raises no change notifications, so every
        /// edit to it is followed by FileList.Items.Refresh() to redraw the rows.
        /// </summary>
        List<PdfFileItem> items;
        /// <summary>
        /// Remaining page entitlement delivered through SetAvailablePages. It is null until known
        /// or when unavailable, and the text then shows a localized placeholder.
        /// </summary>
        long? availablePages;
        /// <summary>
        /// Set for the whole of DoConvert, so a second click while the batch is awaited cannot
        /// start an overlapping conversion.
        /// </summary>
        bool _isConverting;

        /// <summary>
        /// Collapsed hides the server-only elements when the feature is off.
        /// </summary>
        public Visibility ServerFeatureVisibility =>
            OfficeConversionFeature.IsEnabled ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// N0 formats with group separators and no decimals in the current culture, e.g. 12345
        /// becomes "12,345" under en-US.
        /// </summary>
        public string AvailablePagesText =>
            availablePages.HasValue
                ? availablePages.Value.ToString("N0")
                : LocalizationManager.GetString("Office_Unavailable");

        public PDFToWord()
        {
            InitializeComponent();
            items = new List<PdfFileItem>();
            FileList.ItemsSource = items;
            // Registers AddShellFiles as the callback that receives the files the helper collects
            // for this list.
            FileListInputHelper.Attach(
                FileList,
                this,
                FileListInputKind.PdfAndImages,
                AddShellFiles);
            // An empty folder is not a rooted path, so isEnableConvertNow stays false until a
            // folder is chosen or typed.
            OutputFolder = "";
            SelectedConvertMode = 0;
            // Lets the XAML bind directly to this control's own properties, such as OutputFolder,
            // AvailablePagesText and isEnableConvertNow.
            this.DataContext = this;
        }

        async void OfficePageLoaded(object sender, RoutedEventArgs e)
        {
            // Removing before adding keeps exactly one subscription when Loaded fires again, so
            // one language change triggers one refresh.
            LocalizationManager.LanguageChanged -= OfficeLanguageChanged;
            LocalizationManager.LanguageChanged += OfficeLanguageChanged;
            // Shows the current text, possibly the placeholder, before the entitlement query
            // completes. Errors from this query are not shown on load.
            OnPropertyChanged(nameof(AvailablePagesText));
            await OfficeConversionUi.RefreshEntitlementAsync(
                this,
                SetAvailablePages,
                showError: false);
        }

        void OfficePageUnloaded(object sender, RoutedEventArgs e)
        {
            LocalizationManager.LanguageChanged -= OfficeLanguageChanged;
        }

        void OfficeLanguageChanged(object? sender, EventArgs e)
        {
            // Raised so the placeholder text is read again in the new language.
            OnPropertyChanged(nameof(AvailablePagesText));
        }

        async void BuyMorePages(object sender, RoutedEventArgs e)
        {
            // With the server feature off there is no entitlement to buy.
            if (!OfficeConversionFeature.IsEnabled)
            {
                return;
            }
            // The count is queried again only when the purchase window returns true, and this time
            // any error is shown to the user.
            if (OfficeConversionUi.ShowPurchaseWindow(this))
            {
                await OfficeConversionUi.RefreshEntitlementAsync(
                    this,
                    SetAvailablePages,
                    showError: true);
            }
        }

        /// <summary>
        /// Callback handed to OfficeConversionUi. It stores the new count and pushes it to the
        /// bound text.
        /// </summary>
        void SetAvailablePages(long? value)
        {
            availablePages = value;
            OnPropertyChanged(nameof(AvailablePagesText));
        }

        /// <summary>
        /// Walks up the visual tree from the element that raised a routed event, e.g. a button
        /// inside a row, until it reaches a T. Returns null when no ancestor is a T.
        /// </summary>
        private static T? FindAnchestor<T>(DependencyObject? current)
where T : DependencyObject
        {
            if (current == null)
                return null;
            do
            {
                if (current is T)
                    return (T)current;
                current = System.Windows.Media.VisualTreeHelper.GetParent(current);
            }
            while (current != null);
            return null;
        }
        // 打开PDF文件
        private void OpenFile(object sender, RoutedEventArgs e)
        {
            // OriginalSource is the innermost element clicked, so the row is found by climbing to
            // its ListViewItem. Clicks outside any row do nothing.
            ListViewItem? item = FindAnchestor<ListViewItem>((DependencyObject)e.OriginalSource);
            if (item == null)
            {
                return;
            }
            // Maps the row container back to the list entry it displays.
            FileItem fi = (FileItem)FileList.ItemContainerGenerator.ItemFromContainer(item);
            if (fi == null)
            {
                return;
            }
            // Given a quoted file path, Explorer opens the file with its associated application.
            Process.Start("explorer.exe", "\"" + fi.FileName + "\"");
        }

        // 打开路径
        private void FileLocation(object sender, RoutedEventArgs e)
        {
            ListViewItem? item = FindAnchestor<ListViewItem>((DependencyObject)e.OriginalSource);
            if (item == null)
            {
                return;
            }
            FileItem fi = (FileItem)FileList.ItemContainerGenerator.ItemFromContainer(item);
            if (fi == null)
            {
                return;
            }
            // The /select switch opens the containing folder with the file highlighted.
            string theFile = "/select, \"" + fi.FileName + "\"";
            Process.Start("explorer.exe", theFile);
        }

        private void DeleteFile(object sender, RoutedEventArgs e)
        {
            ListViewItem? item = FindAnchestor<ListViewItem>((DependencyObject)e.OriginalSource);
            if (item == null)
            {
                return;
            }
            PdfFileItem fi = (PdfFileItem)FileList.ItemContainerGenerator.ItemFromContainer(item);
            if (fi == null)
            {
                return;
            }
            items.Remove(fi);
            // Removing an entry shifts every later one, so PageIndex is recomputed as a running
            // offset from 1, and negative counts add nothing. E.g. remaining files of 3 and 5
            // pages get PageIndex 1 and 4.
            int count = 1;
            foreach (var fileItem in items)
            {
                fileItem.PageIndex = count;
                count += Math.Max(fileItem.PageCount, 0);
            }
            FileList.Items.Refresh();
            // Refreshes all bindings, including isEnableConvertNow, which turns false once the
            // list is empty.
            OnPropertyChanged();
        }

        // 选择输出文件夹
        private void ChooseOutPutFolder(object sender, RoutedEventArgs e)
        {
            OpenFolderDialog openFolderDialog = new OpenFolderDialog();
            openFolderDialog.AddToRecent = false;
            openFolderDialog.Multiselect = false;
            if (openFolderDialog.ShowDialog() == true)
            {
                OutputFolder = openFolderDialog.FolderName;
                // Refreshes all bindings, so both the folder text and isEnableConvertNow follow
                // the new folder.
                OnPropertyChanged();
            }
        }
        //添加文件
        private void AddFiles(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.DefaultExt = ".pdf";
            openFileDialog.Filter = FileDialogFilters.PdfAndImages;
            openFileDialog.FilterIndex = 5;
            openFileDialog.Multiselect = true;
            int count = 1;
            if (openFileDialog.ShowDialog() == true)
            {
                string[] newFiles = openFileDialog.FileNames;
                // The first new file continues after the pages already listed: with existing files
                // of 4 and 6 pages, count starts at 11.
                foreach (var item in items)
                {
                    count += Math.Max(item.PageCount, 0);
                }
                foreach (var file in newFiles)
                {
                    // A count of zero or below still adds the file, but draws it in red and adds
                    // nothing to the running offset.
                    int pageCountItem = PdfiumExtendLib.get_file_page_count(file, "");
                    PdfFileItem fi = new PdfFileItem()
                    {
                        FileName = file,
                        BackgroundColor = pageCountItem <= 0 ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red) : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White),
                        PageCount = pageCountItem,
                        PageIndex = count,
                        EndPage = pageCountItem,
                        StartPage = 1

                    };
                    count += Math.Max(pageCountItem, 0);
                    // Records the file's last write time on the entry.
                    fi.UpdateDateTime = File.GetLastWriteTime(file);
                    items.Add(fi);
                }
            }
            FileList.Items.Refresh();
            // Only isEnableConvertNow is raised here, because the rows were already redrawn by the
            // Refresh above.
            OnPropertyChanged("isEnableConvertNow");
        }
        //添加文件夹
        private void AddFolder(object sender, RoutedEventArgs e)
        {
            OpenFolderDialog openFolderDialog = new OpenFolderDialog();
            openFolderDialog.AddToRecent = false;
            openFolderDialog.Multiselect = true;
            if (openFolderDialog.ShowDialog() == true)
            {
                int count = 1;
                foreach (var item in items)
                {
                    count += Math.Max(item.PageCount, 0);
                }
                string[] list = openFolderDialog.FolderNames;
                foreach (string dir in list)
                {
                    // Directory.GetFiles without a search option returns only the folder's
                    // top-level files, so subfolders are not scanned.
                    string[] files = Directory.GetFiles(dir);
                    foreach (var file in files)
                    {
                        // Skips files whose extension FileListInputHelper does not accept for this
                        // list.
                        if (!FileListInputHelper.IsAllowedExtension(
                            file,
                            FileListInputKind.PdfAndImages))
                        {
                            continue;
                        }
                        int pageCountItem = PdfiumExtendLib.get_file_page_count(file, null);
                        // Unlike AddFiles, files with no readable page count are dropped here
                        // instead of being listed in red.
                        if (pageCountItem <= 0)
                        {
                            continue;
                        }
                        PdfFileItem fi = new PdfFileItem()
                        {
                            FileName = file,
                            BackgroundColor = pageCountItem == 0 ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red) : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White),
                            PageCount = pageCountItem,
                            PageIndex = count,
                            EndPage = pageCountItem,
                            StartPage = 1
                        };
                        count += pageCountItem;
                        fi.UpdateDateTime = File.GetLastWriteTime(file);
                        items.Add(fi);
                    }
                }
                FileList.Items.Refresh();
                OnPropertyChanged();
            }

        }

        private void AddShellFiles(
            IReadOnlyList<FileListInputFile> files)
        {
            // AppendItems supplies each new entry's pageIndex. The factory only copies the file's
            // data and marks files with no pages in red, as AddFiles does.
            FileListInputHelper.AppendItems(items, files, (file, pageIndex) =>
                new PdfFileItem
                {
                    FileName = file.FileName,
                    BackgroundColor = file.PageCount <= 0
                        ? new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Colors.Red)
                        : new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Colors.White),
                    PageCount = file.PageCount,
                    PageIndex = pageIndex,
                    EndPage = file.PageCount,
                    StartPage = 1,
                    UpdateDateTime = file.UpdateDateTime
                });
            FileList.Items.Refresh();
            OnPropertyChanged();
        }

        private void FolderChanged(object sender, TextChangedEventArgs e)
        {
            // Re-evaluates isEnableConvertNow as the folder text is typed, since OutputFolder
            // raises no notification of its own.
            OnPropertyChanged("isEnableConvertNow");
        }

        // 必要时创建目录
        private void CheckExistOrCreate(string OutputFolder)
        {
            // CreateDirectory also creates any missing parent folders. An invalid or inaccessible
            // path throws, and DoConvert reports that as an error.
            if (!Directory.Exists(OutputFolder))
            {
                Directory.CreateDirectory(OutputFolder);
            }
        }

        /// <summary>
        /// True only when the folder text is a valid rooted path, at least one file is listed, and
        /// no element in this control's visual tree has a validation error.
        /// </summary>
        public bool isEnableConvertNow
        {
            get
            {
                try
                {
                    // GetFullPath is called only for its exception: a malformed path throws and
                    // the catch returns false. A relative path such as "out" passes that call but
                    // fails IsPathRooted.
                    System.IO.Path.GetFullPath(OutputFolder);
                    if (!System.IO.Path.IsPathRooted(OutputFolder))
                    {
                        return false;
                    }
                }
                catch
                {
                    return false;
                }
                if (items.Count > 0 && IsValid(this))
                {
                    return true;
                }
                return false;
            }
        }
        /// <summary>
        /// Raises no PropertyChanged itself; the handlers that change it raise one afterwards.
        /// </summary>
        public string OutputFolder { get; set; }


        // 清除列表
        private void ClearFiles(object sender, RoutedEventArgs e)
        {
            items.Clear();
            FileList.Items.Refresh();
            OnPropertyChanged();
        }

        //特别深度检测
        public static bool IsValid(DependencyObject parent)
        {
            // Depth-first walk of the visual tree. The first element with Validation.HasError
            // makes the whole check false, and a null start counts as valid.
            if (parent == null)
            {
                return true;
            }

            if (Validation.GetHasError(parent))
            {
                return false;
            }

            for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                {
                    if (!IsValid(child))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Same check over the logical tree instead. OfType drops logical children that are plain
        /// content, such as strings, which carry no validation state.
        /// </summary>
        private static bool IsValidOld(DependencyObject obj)
            => !Validation.GetHasError(obj)
            && LogicalTreeHelper.GetChildren(obj).OfType<DependencyObject>().All(IsValidOld);

        // 调用exe --去处理PDF到Office文档
        private void callConsoleExe(string src, string obj, int startpage, int endpage, int mode)
        {
            ProcessStartInfo p = new ProcessStartInfo();
            // Location is empty when the assembly is loaded from a single-file bundle, so the
            // application base directory is used instead.
            string loc = System.Reflection.Assembly.GetExecutingAssembly().Location;
            if (loc == "") loc = AppContext.BaseDirectory;
            // The converter is looked for in a publish subfolder beside the application, and it
            // runs with that folder as its working directory.
            p.FileName = Path.GetDirectoryName(loc) + "\\publish\\PDFOfficeBack.exe";
            p.WorkingDirectory = Path.GetDirectoryName(loc) + "\\publish";
            // Mode 0 selects PDFToDOCX; any other value selects PDFToDOCXNoEdit.
            if (mode == 0)
                p.ArgumentList.Add("PDFToDOCX");
            else
                p.ArgumentList.Add("PDFToDOCXNoEdit");

            // ArgumentList quotes each entry, so paths with spaces arrive as single arguments. The
            // order is source, target, first page, last page.
            p.ArgumentList.Add(src);
            p.ArgumentList.Add(obj);
            p.ArgumentList.Add(startpage.ToString());
            p.ArgumentList.Add(endpage.ToString());

            // No shell and no window, so the converter runs without a console appearing.
            p.UseShellExecute = false;
            p.CreateNoWindow = true;
            p.WindowStyle = ProcessWindowStyle.Hidden;
            using Process proc = Process.Start(p);
            // Blocks until the converter exits. It is called from inside the waiting dialog's
            // background task, not on the UI thread. A failed file ends the batch with its name.
            proc.WaitForExit();
            // Only exit code 0 counts as success. The thrown message puts the source path on its
            // own line above the localized failure text.
            if (proc.ExitCode != 0)
                throw new IOException(src + "\n" + LocalizationManager.GetString("Backend_ConversionFailed"));
        }

        // 转换
        private async void DoConvert(object sender, RoutedEventArgs e)
        {
            // Returns before any await, so a click during a running batch is ignored.
            if (_isConverting)
            {
                return;
            }
            _isConverting = true;
            // Disabling the whole control blocks edits to the list and settings during the batch;
            // finally re-enables it even after an error.
            IsEnabled = false;
            try
            {
                await DoConvertAsync();
            }
            catch (Exception ex)
            {
                // Errors thrown outside the Waiting dialog surface here, such as a failed folder
                // creation or a failure in the server flow.
                UiHelpers.ShowErrorWithDetail(this, ex.Message);
            }
            finally
            {
                IsEnabled = true;
                _isConverting = false;
            }
        }

        private async System.Threading.Tasks.Task DoConvertAsync()
        {
            // The folder is created even when the list turns out to be empty.
            CheckExistOrCreate(OutputFolder);
            if (items.Count <= 0)
            {
                return;
            }

            // With the server feature on, the whole list goes to the server flow, which also
            // updates the page count through SetAvailablePages. The local engine is not used.
            if (OfficeConversionFeature.IsEnabled)
            {
                await OfficeConversionUi.RunServerConversionAsync(
                    this,
                    items,
                    OfficeConversionTarget.Word,
                    SelectedConvertMode,
                    OutputFolder,
                    SetAvailablePages);
                return;
            }

            // OfficeOcrConversion decides whether local conversion goes ahead; false ends the call
            // without converting.
            bool shouldUseLocalEngine = await OfficeOcrConversion.ShouldContinueLocalAsync(
                this,
                items,
                OfficeConversionTarget.Word,
                SelectedConvertMode,
                OutputFolder);
            if (!shouldUseLocalEngine)
            {
                return;
            }

            // Only PDF entries reach the local converter, so image entries are left out. A list
            // with no PDFs ends here without any message.
            List<PdfFileItem> localItems = [.. items
                .Where(item => OfficeOcrConversion.IsPdfFile(item.FileName))];
            if (localItems.Count == 0)
            {
                return;
            }

            // Creating the dialog only prepares it. theAction must be set before ShowDialog, whose
            // Loaded handler starts it.
            Waiting window = UiHelpers.CreateWaitingDialog();
            // Target path of the current file, rebuilt on each iteration.
            string finalPathName = null;
            // The last file written, selected by the success dialog; none written is a failure.
            string convertedPathName = null;
            // Runs on a thread-pool thread inside Waiting, so it must not touch UI elements. An
            // exception ends the whole batch and its message becomes window.Message.
            window.theAction = () =>
            {
                foreach (var item in localItems)
                {
                    string name = OutputFolder;
                    // Trailing separators are removed and one backslash added, so D:\out\ and
                    // D:\out both become D:\out\.
                    name = name.TrimEnd('\\');
                    name = name.TrimEnd('/');
                    name += "\\";
                    finalPathName = name + Path.GetFileNameWithoutExtension(item.FileName) + ".docx";
                    int count = 1;
                    // An existing name gets a counter before the extension: if report.docx exists,
                    // report1.docx is tried next, then report2.docx, and so on.
                    while (System.IO.Path.Exists(finalPathName))
                    {
                        finalPathName = name + Path.GetFileNameWithoutExtension(item.FileName) + count.ToString() + ".docx";
                        count++;
                    }
                    // Page bounds are clamped to the document: StartPage 0 and EndPage 9 on a
                    // 5-page file convert pages 1 to 5. An empty range, e.g. from a page count of
                    // 0, skips the file without calling the converter.
                    int startpageSub = item.StartPage;
                    int endpageSub = item.EndPage;
                    if (startpageSub < 1)
                    {
                        startpageSub = 1;
                    }
                    if (endpageSub > item.PageCount)
                    {
                        endpageSub = item.PageCount;
                    }
                    if (endpageSub < startpageSub)
                    {
                        continue;
                    }
                    callConsoleExe(item.FileName, finalPathName, startpageSub, endpageSub, SelectedConvertMode);
                    // Reached only after the converter exits with code 0.
                    convertedPathName = finalPathName;
                }
                if (convertedPathName == null)
                    throw new IOException(LocalizationManager.GetString("Common_OperationFailed"));
            };
            // Blocks until Waiting closes itself. An empty Message means the action finished
            // without throwing.
            window.ShowDialog();
            if (window.Message != "")
            {
                // 记录统计日志
                var app = Application.Current as App;
                // The failure text is logged under this tool's name before it is shown.
                app?.do_stat("PDFToWord", window.Message);
                // 报错
                UiHelpers.ShowErrorWithDetail(this, window.Message);
            }
            else
            {
                // 记录统计日志
                var app = Application.Current as App;
                // On success the log records the number of PDF entries and the mode label, e.g. "3
                // Mode: Retain Layout".
                app?.do_stat("PDFToWord", localItems.Count.ToString() + " Mode: " + PDFToWord.mode_index2string(SelectedConvertMode));
                // 打开目标文件
                string theFileOrFolder = "/select, \"" + convertedPathName + "\"";
                // SuccessInfo hands this string to Explorer, which opens the folder with the last
                // converted file selected.
                SuccessInfo win = new SuccessInfo(theFileOrFolder);
                win.ShowDialog();
            }
        }

        private void PageInputChanged(object sender, TextChangedEventArgs e)
        {
            // Editing a page field can add or clear validation errors, so all bindings, including
            // isEnableConvertNow, are re-evaluated.
            OnPropertyChanged();
        }

        /// <summary>
        /// 0 for the editable output, 1 otherwise. The value goes to both the server flow and
        /// callConsoleExe.
        /// </summary>
        public int SelectedConvertMode { get; set; }

        private void ModeSelected(object sender, RoutedEventArgs e)
        {
            if (sender is not RadioButton rb)
            {
                return;
            }

            string? mode = rb.Tag as string;
            // Only the Tag "edit" selects mode 0; any other Tag, or none, selects 1.
            if (mode == "edit")
            {
                SelectedConvertMode = 0;
            }
            else
            {
                SelectedConvertMode = 1;
            }
        }


        // 打开项目主页
        private void OpenSite(object sender, RequestNavigateEventArgs e)
        {
            // UseShellExecute hands the URI to the system's default handler for it.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }

        internal static string mode_index2string(int format)
        {
            // Any value other than 0 or 1 falls back to the editing label.
            switch (format)
            {
                case 0:
                    return "Optimize For Editing";
                case 1:
                    return "Retain Layout";
                default:
                    return "Optimize For Editing";
            }

        }
    }// end of PDF2Word class
}
