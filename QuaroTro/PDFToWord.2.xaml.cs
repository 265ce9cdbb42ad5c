/*
 * Lets the user gather PDF and image files into a list, pick an output folder and a conversion
 * mode, and convert the files to .docx documents. Files arrive through the file and folder dialogs
 * or through FileListInputHelper, and each becomes a PdfFileItem whose PageIndex is its running
 * first-page position across the whole list. The convert button's enablement is read from
 * isEnableConvertNow, so each change of files, folder or page input raises PropertyChanged.
 * DoConvert hands the list either to the server conversion path, when OfficeConversionFeature is
 * enabled, or to a local loop that runs a converter executable once per PDF inside a Waiting
 * dialog and then shows SuccessInfo.
 */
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
using Microsoft.Win32;

namespace QuaroTro
{
    public partial class PDFToWord : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// The list bound as FileList.ItemsSource; it is a plain List that raises no change events,
        /// so each change here is followed by FileList.Items.Refresh() to redraw the rows.
        /// </summary>
        List<PdfFileItem>? items;
        /// <summary>
        /// Remaining page entitlement; null means unknown and makes AvailablePagesText show the
        /// localized unavailable text.
        /// </summary>
        long? availablePages;
        /// <summary>
        /// Guards DoConvert against a second run starting while one is still being awaited.
        /// </summary>
        bool _isConverting;
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Passing null tells WPF bindings that every property changed, which several handlers use
        /// to re-read isEnableConvertNow and the texts together.
        /// </summary>
        protected void OnPropertyChanged(string? name = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }

        public Visibility ServerFeatureVisibility =>
            OfficeConversionFeature.IsEnabled ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Formatted with N0, so 12345 shows with the current culture's group separators, for
        /// example 12,345, and no decimals.
        /// </summary>
        public string AvailablePagesText =>
            availablePages.HasValue ? availablePages.Value.ToString("N0") : LocalizationManager.GetString("Office_Unavailable");

        public PDFToWord()
        {
            InitializeComponent();
            items = new List<PdfFileItem>();
            // Bound once here; later additions and removals change this same list instance.
            FileList.ItemsSource = items;
            // AddShellFiles receives the files that the helper accepts for the PdfAndImages kind.
            FileListInputHelper.Attach(FileList, this, FileListInputKind.PdfAndImages, AddShellFiles);
            OutputFolder = "";
            SelectedConvertMode = 0; //optimize for edit
            // Bindings in the XAML resolve against this control's own properties.
            DataContext = this;
        }

        async void OfficePageLoaded(object sender, RoutedEventArgs e)
        {
            // Removing before adding keeps a single subscription when Loaded fires more than once,
            // as it can when the control is re-attached to the tree.
            LocalizationManager.LanguageChanged -= OfficeLanguageChanged;
            LocalizationManager.LanguageChanged += OfficeLanguageChanged;
            // Raised before the refresh so the text shows the current value, or the unavailable
            // text, while the entitlement is being fetched.
            OnPropertyChanged(nameof(AvailablePagesText));
            // SetAvailablePages is the callback that stores the fetched count; BuyMorePages makes
            // the same call with true instead of false.
            await OfficeConversionUi.RefreshEntitlementAsync(this, SetAvailablePages, false);
        }

        void OfficePageUnloaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribing lets the static LanguageChanged event release this control after it
            // leaves the tree.
            LocalizationManager.LanguageChanged -= OfficeLanguageChanged;
        }

        /// <summary>
        /// Only the text that depends on localization is re-raised; the count itself is unchanged.
        /// </summary>
        void OfficeLanguageChanged(object? sender, EventArgs e)
        {
            OnPropertyChanged(nameof(AvailablePagesText));
        }

        async void BuyMorePages(object sender, RoutedEventArgs e)
        {
            // Buying pages applies only to the server conversion path.
            if (!OfficeConversionFeature.IsEnabled)
            {
                return;
            }

            // The entitlement is fetched again only when the purchase window returns true.
            if (OfficeConversionUi.ShowPurchaseWindow(this))
            {
                await OfficeConversionUi.RefreshEntitlementAsync(this, SetAvailablePages, true);
            }
        }

        /// <summary>
        /// Used as the callback for entitlement refreshes and for server conversion, so the shown
        /// count follows each of them.
        /// </summary>
        void SetAvailablePages(long? value)
        {
            availablePages = value;
            OnPropertyChanged(nameof(AvailablePagesText));
        }

        /// <summary>
        /// Walks up the visual tree from current and returns current itself or its nearest ancestor
        /// of type T, or default when none exists; a click inside a row's template thus finds its
        /// ListViewItem.
        /// </summary>
        private static T? FindAnchestor<T>(DependencyObject current) where T : DependencyObject
        {
            if (current == null)
            {
                return default;
            }
            do
            {
                if (current is T)
                {
                    return (T)current;
                }
                current = VisualTreeHelper.GetParent(current);
            } while (current != null);
            return default;
        }

        void OpenFile(object sender, RoutedEventArgs e)
        {
            // The click's original source is some element inside a list row; climbing to the row's
            // container identifies which file was clicked.
            ListViewItem? item = FindAnchestor<ListViewItem>((DependencyObject)e.OriginalSource);
            if (item == null)
            {
                return;
            }
            // ItemFromContainer maps the row back to its data item; an item that is not a FileItem
            // yields null and ends the handler.
            PdfFileItem? temp = (PdfFileItem?)(FileList.ItemContainerGenerator.ItemFromContainer(item) as FileItem);
            if (temp == null)
            {
                return;
            }
            using Process? process = Process.Start("explorer.exe", "\"" + temp.FileName + "\"");
        }

        void FileLocation(object sender, RoutedEventArgs e)
        {
            ListViewItem? item = FindAnchestor<ListViewItem>((DependencyObject)e.OriginalSource);
            if (item == null)
            {
                return;
            }
            PdfFileItem? temp = (PdfFileItem?)(FileList.ItemContainerGenerator.ItemFromContainer(item) as FileItem);
            if (temp == null)
            {
                return;
            }
            // The /select switch opens the containing folder with the file highlighted; the quotes
            // keep a path with spaces as one argument.
            var s = $"/select, \"{temp.FileName}\"";
            using Process? process = Process.Start("explorer.exe", s);
        }

        void DeleteFile(object sender, RoutedEventArgs e)
        {
            ListViewItem? item = FindAnchestor<ListViewItem>((DependencyObject)e.OriginalSource);
            if (item == null)
            {
                return;
            }
            PdfFileItem? temp = (PdfFileItem?)(FileList.ItemContainerGenerator.ItemFromContainer(item) as FileItem);
            if (temp == null)
            {
                return;
            }
            // Removing a file shifts every later file's first page, so the PageIndex values are
            // recomputed before the redraw.
            items.Remove(temp);
            UpdatePageRange();
            FileList.Items.Refresh();
            // Null refreshes all bindings, including isEnableConvertNow, which turns false once
            // the list is empty.
            OnPropertyChanged(null);
        }

        void ChooseOutPutFolder(object sender, RoutedEventArgs e)
        {
            // A single folder only; a cancelled dialog leaves OutputFolder unchanged.
            OpenFolderDialog openFolderDialog = new()
            {
                AddToRecent = false,
                Multiselect = false
            };
            bool? result = openFolderDialog.ShowDialog();
            if (result == true)
            {
                OutputFolder = openFolderDialog.FolderName;
                OnPropertyChanged(null);
            }
        }

        void AddFiles(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new()
            {
                DefaultExt = ".pdf",
                Filter = FileDialogFilters.PdfAndImages,
                FilterIndex = 5,
                Multiselect = true
            };

            bool? result = openFileDialog.ShowDialog();
            if (result == true)
            {
                string[] filenames = openFileDialog.FileNames;
                foreach (var filename in filenames)
                {
                    // A count of zero or less marks a file that could not be read; it is still
                    // added here, shown with a red background.
                    var page_count = PdfiumExtendLib.get_file_page_count(filename, "");
                    // Computed before the add, so each new file starts right after the pages
                    // already listed; with files of 3 and 5 pages, the next one gets PageIndex 9.
                    var nextPageIndex = GetNextPageIndex();
                    PdfFileItem pdfFileItem = new()
                    {
                        FileName = filename,
                        BackgroundColor = page_count <= 0 ? new SolidColorBrush(Colors.Red) : new SolidColorBrush(Colors.White),
                        PageCount = page_count,
                        PageIndex = nextPageIndex,
                        EndPage = page_count,
                        StartPage = 1
                    };
                    pdfFileItem.UpdateDateTime = File.GetLastWriteTime(filename);
                    items.Add(pdfFileItem);
                }
            }
            // Runs even when the dialog was cancelled; only the conversion enablement is re-raised
            // here.
            FileList.Items.Refresh();
            OnPropertyChanged("isEnableConvertNow");
        }

        void AddFolder(object sender, RoutedEventArgs e)
        {
            OpenFolderDialog openFolderDialog = new()
            {
                AddToRecent = false,
                Multiselect = true
            };

            bool? result = openFolderDialog.ShowDialog();
            if (result == true)
            {
                var folderNames = openFolderDialog.FolderNames;
                foreach (var folder in folderNames)
                {
                    // Only the top level of each chosen folder is read; subfolders are not
                    // searched.
                    string[] filenames = Directory.GetFiles(folder);
                    foreach (var oneFilePath in filenames)
                    {
                        // Files of types outside PdfAndImages are passed over.
                        if (!FileListInputHelper.IsAllowedExtension(oneFilePath, FileListInputKind.PdfAndImages))
                        {
                            continue;
                        }

                        var page_count = PdfiumExtendLib.get_file_page_count(oneFilePath, null);

                        // Unlike AddFiles, unreadable files are skipped here instead of being
                        // listed in red.
                        if (page_count <= 0)
                        {
                            continue;
                        }

                        var nextPageIndex = GetNextPageIndex();
                        PdfFileItem pdfFileItem = new()
                        {
                            FileName = oneFilePath,
                            BackgroundColor = page_count == 0 ? new SolidColorBrush(Colors.Red) : new SolidColorBrush(Colors.White),
                            PageCount = page_count,
                            PageIndex = nextPageIndex,
                            EndPage = page_count,
                            StartPage = 1
                        };
                        pdfFileItem.UpdateDateTime = File.GetLastWriteTime(oneFilePath);
                        items.Add(pdfFileItem);
                    }
                }
                FileList.Items.Refresh();
                OnPropertyChanged(null);
            }
        }

        /// <summary>
        /// Receives files the input helper has already read, with page counts and times; the
        /// factory gets a pageIndex argument from AppendItems and stores it as the item's
        /// PageIndex.
        /// </summary>
        private void AddShellFiles(IReadOnlyList<FileListInputFile> files)
        {
            FileListInputHelper.AppendItems<PdfFileItem>(
                items,
                files,
                (file, pageIndex) => new PdfFileItem
                {
                    FileName = file.FileName,
                    BackgroundColor = file.PageCount <= 0
                        ? new SolidColorBrush(Colors.Red)
                        : new SolidColorBrush(Colors.White),
                    PageCount = file.PageCount,
                    PageIndex = pageIndex,
                    EndPage = file.PageCount,
                    StartPage = 1,
                    UpdateDateTime = file.UpdateDateTime
                });
            FileList.Items.Refresh();
            OnPropertyChanged(null);
        }

        /// <summary>
        /// Each edit of the folder text re-checks whether conversion may start.
        /// </summary>
        void FolderChanged(object sender, TextChangedEventArgs e)
        {
            OnPropertyChanged("isEnableConvertNow");
        }

        /// <summary>
        /// Creates the folder, along with any missing parent folders, when it does not exist yet.
        /// </summary>
        private void CheckExistOrCreate(string OutputFolder)
        {
            if (!Directory.Exists(OutputFolder))
            {
                Directory.CreateDirectory(OutputFolder);
            }
        }

        /// <summary>
        /// Conversion is allowed only when OutputFolder is a well-formed rooted path, the list is
        /// not empty and no element in this control's visual tree has a validation error, such as a
        /// page-range box.
        /// </summary>
        public bool isEnableConvertNow
        {
            get
            {
                try
                {
                    // An empty or malformed path makes GetFullPath throw, which the catch turns
                    // into false; a relative path like out passes this call but fails
                    // IsPathRooted.
                    Path.GetFullPath(OutputFolder);
                    if (!Path.IsPathRooted(OutputFolder))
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
        /// Starts empty, so conversion stays disabled until a rooted folder is given.
        /// </summary>
        public string OutputFolder { get; set; }

        void ClearFiles(object sender, RoutedEventArgs e)
        {
            // PageIndex needs no recomputation, since no items remain.
            items.Clear();
            FileList.Items.Refresh();
            OnPropertyChanged(null);
        }

        /// <summary>
        /// Recursively walks the visual tree depth first and stops at the first element whose
        /// Validation.HasError is set; a null parent counts as valid.
        /// </summary>
        public static bool IsValid(DependencyObject? parent)
        {
            // Validate all dependency objects in the active window
            if (parent == null)
            {
                return true;
            }
            if (Validation.GetHasError(parent))
                return false;
            // Validate all the bindings on the children
            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (!IsValid(child)) { return false; }
            }
            return true;
        }

        static bool IsValidOld(DependencyObject obj)
        {
            // The dependency object is valid if it has no errors, 
            // and all of its children (that are dependency objects) are error-free.
            return !Validation.GetHasError(obj) &&
                LogicalTreeHelper.GetChildren(obj)
                                 .OfType<DependencyObject>()
                                 .All(child => IsValidOld(child));
        }

        /// <summary>
        /// Runs the converter executable from the publish folder beside this assembly, passing the
        /// verb, source, destination and the page range as separate arguments; a non-zero exit code
        /// becomes an IOException that names the source file.
        /// </summary>
        private void callConsoleExe(string src, string obj, int startpage, int endpage, int mode)
        {
            ProcessStartInfo psi = new ProcessStartInfo();
            string exeLoc = Assembly.GetExecutingAssembly().Location;
            // Location is empty when the assembly has no file path of its own; BaseDirectory ends
            // in a separator, so GetDirectoryName below still yields that same directory.
            if (exeLoc == "")
            {
                exeLoc = AppContext.BaseDirectory;
            }
            psi.FileName = $"{Path.GetDirectoryName(exeLoc)}\\publish\\PDFOfficeBack.exe";
            psi.WorkingDirectory = $"{Path.GetDirectoryName(exeLoc)}\\publish";
            // Mode 0 selects PDFToDOCX; any other value selects PDFToDOCXNoEdit.
            if (mode == 0)
            {
                psi.ArgumentList.Add("PDFToDOCX");
            }
            else
            {
                psi.ArgumentList.Add("PDFToDOCXNoEdit");
            }
            // ArgumentList quotes each entry as needed, so source and destination paths with
            // spaces need no manual quoting.
            psi.ArgumentList.Add(src);
            psi.ArgumentList.Add(obj);
            psi.ArgumentList.Add(startpage.ToString());
            psi.ArgumentList.Add(endpage.ToString());
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            using var proc = Process.Start(psi);
            // Blocks until the converter exits, so files are converted one after another. This
            // runs on the waiting dialog's worker thread. A failed file ends the batch.
            proc?.WaitForExit();
            // When Process.Start returns null, ExitCode reads as null, which is not 0, so a
            // process that did not start is reported as a failure too.
            if (proc?.ExitCode != 0)
            {
                throw new IOException($"{src}\n{LocalizationManager.GetString("Backend_ConversionFailed")}");
            }
        }

        async void DoConvert(object sender, RoutedEventArgs e)
        {
            if (_isConverting)
            {
                return;
            }

            _isConverting = true;
            // Disabling the whole control blocks edits to the list and settings while the await is
            // pending.
            IsEnabled = false;
            try
            {
                await DoConvertAsync();
            }
            catch (Exception ex)
            {
                // Errors from folder creation and from server conversion surface here; local
                // conversion errors come back through the Waiting dialog's Message instead.
                UiHelpers.ShowErrorWithDetail(this, ex.Message);
            }
            finally
            {
                IsEnabled = true;
                _isConverting = false;
            }
        }

        async Task DoConvertAsync()
        {
            // The folder is created before the empty-list check, so it exists even when nothing is
            // converted.
            CheckExistOrCreate(OutputFolder);
            if (items.Count <= 0)
            {
                return;
            }

            if (OfficeConversionFeature.IsEnabled)
            {
                // When server conversion is enabled, it receives the whole list and the local path
                // below does not run.
                await OfficeConversionUi.RunServerConversionAsync(
                    this,
                    items,
                    OfficeConversionTarget.Word,
                    SelectedConvertMode,
                    OutputFolder,
                    SetAvailablePages);
                return;
            }

            // The user may decline local conversion here, which ends the run without output.
            bool confirmed = await OfficeOcrConversion.ShouldContinueLocalAsync(
                this,
                items,
                OfficeConversionTarget.Word,
                SelectedConvertMode,
                OutputFolder);
            if (!confirmed)
            {
                return;
            }

            // Image files in the list are left out of the local loop; only PDFs reach the
            // converter.
            var localItems = items.Where(item => OfficeOcrConversion.IsPdfFile(item.FileName)).ToList();
            if (localItems.Count == 0)
            {
                return;
            }

            Waiting window = UiHelpers.CreateWaitingDialog();
            // Written on the worker thread and read after ShowDialog returns, which happens only
            // once the action has finished.
            string? finalPathName = null;
            // The last file written; none written is a failure.
            string? convertedPathName = null;
            // Runs on a worker thread inside the Waiting dialog, so it reads only captured values
            // and properties and touches no controls.
            window.theAction = () => 
            {
                foreach (var file in localItems)
                {
                    var tmpFolder = OutputFolder;
                    // Trailing slashes are stripped and a single backslash is added, so C:\out and
                    // C:\out\ both become C:\out\.
                    tmpFolder = tmpFolder.TrimEnd('\\');
                    tmpFolder = tmpFolder.TrimEnd('/');
                    tmpFolder += "\\";
                    finalPathName = tmpFolder + Path.GetFileNameWithoutExtension(file.FileName) + ".docx";
                    int counter = 1;
                    // A taken name gets a counter appended: with report.docx present, the next
                    // tries are report1.docx, report2.docx and so on.
                    while (Path.Exists(finalPathName))
                    {
                        finalPathName = tmpFolder + Path.GetFileNameWithoutExtension(file.FileName) + counter.ToString() + ".docx";
                        counter++;
                    }
                    var startPage = file.StartPage;
                    var endPage = file.EndPage;
                    // The range is clamped to 1..PageCount; a file whose clamped range is empty,
                    // such as start 5 and end 3, is skipped without notice.
                    if (startPage < 1)
                    {
                        startPage = 1;
                    }
                    if (endPage > file.PageCount)
                    {
                        endPage = file.PageCount;
                    }
                    if (endPage >= startPage)
                    {
                        callConsoleExe(file.FileName, finalPathName, startPage, endPage, SelectedConvertMode);
                        convertedPathName = finalPathName;
                    }
                }
                // The thrown message becomes window.Message, which the caller shows as an error.
                if (convertedPathName == null)
                {
                    throw new IOException(LocalizationManager.GetString("Common_OperationFailed"));
                }
            };
            window.ShowDialog();
            // An empty Message means the action finished without an exception.
            if (window.Message != "")
            {
                (Application.Current as App)?.do_stat(
                    "PDFToWord",
                    window.Message);
                UiHelpers.ShowErrorWithDetail(this, window.Message);
            }
            else
            {
                (Application.Current as App)?.do_stat(
                    "PDFToWord",
                    $"{localItems.Count} Mode: {mode_index2string(SelectedConvertMode)}");
                // convertedPathName is the last output written, which the success dialog opens
                // highlighted.
                var cmdp = $"/select, \"{convertedPathName}\"";
                SuccessInfo successInfo = new(cmdp);
                successInfo.ShowDialog();
            }
        }

        void PageInputChanged(object sender, TextChangedEventArgs e)
        {
            // The conversion enablement combines folder, file and page-range validation.
            OnPropertyChanged(null);
        }

        /// <summary>
        /// 0 for editing and 1 for keeping the layout; read by both conversion paths and by
        /// mode_index2string for the statistic.
        /// </summary>
        public int SelectedConvertMode { get; set; }

        void ModeSelected(object sender, RoutedEventArgs e)
        {
            if (sender is not RadioButton radioButton)
            {
                return;
            }
            // Any radio button whose Tag is not "edit", a null Tag included, sets mode 1.
            var tag = radioButton.Tag as string;
            if (tag == "edit")
            {
                SelectedConvertMode = 0;
            }
            else
            {
                SelectedConvertMode = 1;
            }
        }

        void OpenSite(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // UseShellExecute is needed for a URL to open in its default handler instead of being
            // started as a file.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }

        /// <summary>
        /// Renumbers first-page positions in list order; a negative page count adds nothing, so
        /// page counts 3, -1 and 5 give PageIndex values 1, 4 and 4.
        /// </summary>
        void UpdatePageRange()
        {
            int nextPageIndex = 1;
            foreach (var item in items)
            {
                item.PageIndex = nextPageIndex;
                nextPageIndex += Math.Max(item.PageCount, 0);
            }
        }

        /// <summary>
        /// Returns one past the last listed page, the PageIndex a file appended now would get; an
        /// empty list gives 1.
        /// </summary>
        int GetNextPageIndex()
        {
            int nextPageIndex = 1;
            foreach (var currentItem in items)
            {
                nextPageIndex += Math.Max(currentItem.PageCount, 0);
            }
            return nextPageIndex;
        }

        /// <summary>
        /// Label for the usage statistic; any value other than 1 falls back to the editing label.
        /// </summary>
        internal static string mode_index2string(int format)
        {
            switch(format)
            {
                case 0:
                    return "Optimize For Editing";
                case 1:
                    return "Retain Layout";
                default:
                    return "Optimize For Editing";
            }
        }
    }
}
