/*
 * Collects PDF files into a list and converts each one to EPUB by running an external helper
 * process, one file after another. Files come from a multi-select file dialog, a folder dialog, or
 * the shell input helper attached in the constructor. Every path builds PdfFileItem rows in the
 * shared items list that FileList displays. Because that list is a plain List, each change is
 * followed by FileList.Items.Refresh() and a PropertyChanged raise, so bindings re-read
 * isEnableConvertNow. DoConvert runs the conversions inside a wait dialog, then shows either the
 * captured error or a success dialog pointing at the last written file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml.Linq;
using Microsoft.Win32;
namespace QuaroTro
{
    public partial class PDFToEPub : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Backing list for FileList. Its order fixes each row's PageIndex, the running first-page
        /// number across all files.
        /// </summary>
        List<PdfFileItem> items;

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Passing a null name tells WPF bindings that every property on this object may have
        /// changed.
        /// </summary>
        protected void OnPropertyChanged(string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public PDFToEPub()
        {
            InitializeComponent();
            items = new List<PdfFileItem>();
            FileList.ItemsSource = items;
            // Input accepted by the helper is limited to PDFs and handed to AddShellFiles, so it
            // gets the same row defaults as the dialogs.
            FileListInputHelper.Attach(FileList, this, FileListInputKind.PdfOnly, (files) => AddShellFiles(files));
            // An empty folder fails the check in isEnableConvertNow, so conversion stays disabled
            // until a folder is chosen or typed.
            OutputFolder = "";
            // XAML bindings resolve against this control's own properties, such as OutputFolder
            // and isEnableConvertNow.
            this.DataContext = this;
        }
        /// <summary>
        /// Walks up the visual tree from current and returns the first element of type T, which may
        /// be current itself. Returns null when the root is passed without a match.
        /// </summary>
        static T? FindAnchestor<T>(DependencyObject current)
        where T : DependencyObject {
            if (current == null) {
                return null;
            }
            do {
                if (current is T) {
                    return (T)current;
                }
                current = VisualTreeHelper.GetParent(current);
            }
            while (current != null);
            return null;
        }
        void OpenFile(object sender, RoutedEventArgs e) {
            // OriginalSource is the element actually clicked inside a row. Climbing to its
            // ListViewItem identifies the row, and ItemFromContainer maps that row back to its
            // data item.
            ListViewItem? item = FindAnchestor<ListViewItem?>((DependencyObject)e.OriginalSource);
            if (item == null) {
                return;
            }
            FileItem? pdfFile = (FileItem?)FileList.ItemContainerGenerator.ItemFromContainer(item);
            if (pdfFile == null) {
                return;
            }
            // Explorer opens the file with its default application. The quotes keep paths with
            // spaces as one argument.
            Process.Start("explorer.exe", "\"" + pdfFile.FileName + "\"");
        }
        void FileLocation(object sender, RoutedEventArgs e) {
            ListViewItem? item = FindAnchestor<ListViewItem?>((DependencyObject)e.OriginalSource);
            if (item == null) {
                return;
            }
            FileItem? pdfFile = (FileItem?)FileList.ItemContainerGenerator.ItemFromContainer(item);
            if (pdfFile == null) {
                return;
            }
            // The /select switch opens the containing folder with this file highlighted.
            string str_argument = "/select, \"" + pdfFile.FileName + "\"";
            Process.Start("explorer.exe", str_argument);
            return;
        }
        void DeleteFile(object sender, RoutedEventArgs e) {
            ListViewItem? item = FindAnchestor<ListViewItem?>((DependencyObject)e.OriginalSource);
            if (item == null) {
                return;
            }
            PdfFileItem? pdfFile = (PdfFileItem?)FileList.ItemContainerGenerator.ItemFromContainer(item);
            if (pdfFile == null) {
                return;
            }
            // After removal, page indexes are rebuilt from 1 as a running sum. Counts below zero
            // add nothing, so rows of 3, -1 and 5 pages get indexes 1, 4 and 4.
            items.Remove(pdfFile);
            int pageIndexnew = 1;
            foreach (PdfFileItem fileItem in items) {
                fileItem.PageIndex = pageIndexnew;
                pageIndexnew += Math.Max(fileItem.PageCount, 0);
            }
            FileList.Items.Refresh();
            OnPropertyChanged();
            return;
        }
        void ChooseOutPutFolder(object sender, RoutedEventArgs e) {
            OpenFolderDialog dialog = new();
            dialog.AddToRecent = false;
            dialog.Multiselect = false;
            bool? result = dialog.ShowDialog();
            if (result == true) {
                this.OutputFolder = dialog.FolderName;
                OnPropertyChanged();
            } else {
                return;
            }
        }
        void AddFiles(object sender, RoutedEventArgs e) {
            OpenFileDialog dialog = new();
            dialog.DefaultExt = ".pdf";
            dialog.Filter = FileDialogFilters.PdfOnly;
            dialog.Multiselect = true;
            bool? result = dialog.ShowDialog();
            if (result == true) {
                string[] files = dialog.FileNames;
                // New rows continue after the existing ones. With existing rows of 10 and 4 pages,
                // the first new file gets index 15.
                int pageIndex = 1;
                foreach (PdfFileItem item in items) {
                    pageIndex += Math.Max(item.PageCount, 0);
                }
                foreach (string file in files) {
                    int pageCount = PdfiumExtendLib.get_file_page_count(file, "");
                    // A file whose page count is zero or below is still added, but shown with a
                    // red background. Its range defaults to the whole document, 1 to PageCount.
                    PdfFileItem fileItem = new PdfFileItem() {
                        FileName = file,
                        BackgroundColor = (pageCount <= 0) ? (new SolidColorBrush(System.Windows.Media.Colors.Red)) : (new SolidColorBrush(System.Windows.Media.Colors.White)),
                        PageCount = pageCount,
                        PageIndex = pageIndex,
                        EndPage = pageCount,
                        StartPage = 1,
                    };
                    // Math.Max keeps an unreadable file from pulling later indexes backwards.
                    pageIndex += Math.Max(pageCount, 0);
                    fileItem.UpdateDateTime = File.GetLastWriteTime(file);
                    items.Add(fileItem);
                }
            }
            // Runs even when the dialog was cancelled, which is harmless because the list is
            // unchanged.
            FileList.Items.Refresh();
            OnPropertyChanged("isEnableConvertNow");
        }
        void AddFolder(object sender, RoutedEventArgs e) {
            OpenFolderDialog dialog = new();
            dialog.AddToRecent = false;
            dialog.Multiselect = true;
            bool? result = dialog.ShowDialog();
            if (result == true) {
                int pageIndex = 1;
                foreach (PdfFileItem item in items) {
                    pageIndex += Math.Max(item.PageCount, 0);
                }
                string[] pathes = dialog.FolderNames;
                foreach (string path in pathes) {
                    // Only files directly in each chosen folder are listed, not those in
                    // subfolders. The extension test below is case-insensitive.
                    string[] files = Directory.GetFiles(path);
                    foreach (string file in files) {
                        if (!file.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) {
                            continue;
                        }
                        int pageCount = PdfiumExtendLib.get_file_page_count(file, null);
                        // Unlike AddFiles, a file whose page count is not positive is skipped
                        // entirely instead of being added as a red row.
                        if (pageCount > 0) {
                            PdfFileItem fileItem = new PdfFileItem() {
                                FileName = file,
                                BackgroundColor = (pageCount == 0) ? (new SolidColorBrush(System.Windows.Media.Colors.Red)) : (new SolidColorBrush(System.Windows.Media.Colors.White)),
                                PageCount = pageCount,
                                PageIndex = pageIndex,
                                EndPage = pageCount,
                                StartPage = 1,
                            };
                            pageIndex += pageCount;
                            fileItem.UpdateDateTime = File.GetLastWriteTime(file);
                            items.Add(fileItem);
                        }
                    }
                }
                FileList.Items.Refresh();
                OnPropertyChanged();
            }
            return;
        }
        void AddShellFiles(IReadOnlyList<FileListInputFile> files) {
            // The factory turns each input file, plus the page index the helper passes in, into a
            // row with the same colour rule and full-page-range defaults as AddFiles.
            FileListInputHelper.AppendItems(items, files, (file, pageIndex) => new PdfFileItem()
            {
                FileName = file.FileName,
                BackgroundColor = file.PageCount <= 0 ? (new SolidColorBrush(System.Windows.Media.Colors.Red)) : (new SolidColorBrush(System.Windows.Media.Colors.White)),
                PageCount = file.PageCount,
                PageIndex = pageIndex,
                EndPage = file.PageCount,
                StartPage = 1,
                UpdateDateTime = file.UpdateDateTime
            });
            FileList.Items.Refresh();
            OnPropertyChanged();
        }
        void FolderChanged(object sender, TextChangedEventArgs e) {
            // Editing the folder text can change whether the path is rooted, so the enable state
            // is re-evaluated.
            OnPropertyChanged("isEnableConvertNow");
            return;
        }
        /// <summary>
        /// Creates the folder, including any missing parent folders, only when it does not exist
        /// yet. The parameter hides the property of the same name.
        /// </summary>
        void CheckExistOrCreate(string OutputFolder) {
            if (!System.IO.Directory.Exists(OutputFolder))
            {
                System.IO.Directory.CreateDirectory(OutputFolder);
            }
        }
        /// <summary>
        /// True only when OutputFolder is a rooted path that GetFullPath accepts, at least one file
        /// is listed, and no element in the control has a validation error.
        /// </summary>
        public bool isEnableConvertNow {
            get {
                try {
                    // GetFullPath serves as a syntax check here. Any exception from it or from
                    // IsPathRooted, for example on an empty path, disables conversion.
                    string fullpath = System.IO.Path.GetFullPath(OutputFolder);
                    bool isRooted = System.IO.Path.IsPathRooted(OutputFolder);
                    if (!isRooted) {
                        return false;
                    }
                }catch {
                    return false;
                }
                // IsValid(this) scans the whole control, so any bound input failing its
                // ValidationRule, such as a page field, blocks conversion.
                if (items.Count > 0 && IsValid(this)) {
                    return true;
                } else {
                    return false;
                }
            }
        }
        /// <summary>
        /// A plain auto-property that raises no change event itself. Callers such as
        /// ChooseOutPutFolder and FolderChanged raise it.
        /// </summary>
        public string OutputFolder { get; set; }
        void ClearFiles(object sender, RoutedEventArgs e) {
            items.Clear();
            FileList.Items.Refresh();
            OnPropertyChanged();
        }
        /// <summary>
        /// Depth-first recursion over visual children. It stops at the first element with a
        /// validation error, and treats a null node as valid.
        /// </summary>
        public static bool IsValid(DependencyObject parent) {
            if (parent == null) return true;
            if (Validation.GetHasError(parent))
                return false;
            int subnodes = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < subnodes; i++) {
                DependencyObject subnode = VisualTreeHelper.GetChild(parent, i);
                if (!IsValid(subnode))
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Same check as IsValid, but it follows the logical tree and considers only children that
        /// are DependencyObjects.
        /// </summary>
        private static bool IsValidOld(DependencyObject obj) {
            return !Validation.GetHasError(obj) && LogicalTreeHelper.GetChildren(obj).OfType<DependencyObject>().All(IsValidOld);
        }
        /// <summary>
        /// Blocks until the helper exits. A non-zero exit code throws, so a failed conversion
        /// shows up through the wait dialog's Message.
        /// </summary>
        void callConsoleExe(string src, string obj,int startpage, int endpage) {
            ProcessStartInfo processStartInfo = new ProcessStartInfo();
            // Location is an empty string when the assembly is bundled into a single-file app. In
            // that case the base directory is used instead. GetDirectoryName gives the application
            // folder in both cases, because BaseDirectory ends with a separator.
            string? location = Assembly.GetExecutingAssembly().Location;
            if (location == "") {
                location = AppContext.BaseDirectory;
            }
            processStartInfo.FileName = Path.GetDirectoryName(location) + "\\publish\\PDFOfficeBack.exe";
            processStartInfo.WorkingDirectory = Path.GetDirectoryName(location) + "\\publish";
            // Arguments in order: mode name, source PDF, target EPUB, first page, last page.
            // ArgumentList quotes each one, so paths containing spaces are passed intact.
            processStartInfo.ArgumentList.Add("PDFToEPub");
            processStartInfo.ArgumentList.Add(src);
            processStartInfo.ArgumentList.Add(obj);
            processStartInfo.ArgumentList.Add(startpage.ToString());
            processStartInfo.ArgumentList.Add(endpage.ToString());
            processStartInfo.UseShellExecute = false;
            processStartInfo.CreateNoWindow = true;
            processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            using Process m_process = Process.Start(processStartInfo)!;
            // Blocks the calling thread until the helper exits. The helper's output is not read.
            m_process.WaitForExit();
            if (m_process.ExitCode != 0) {
                throw new IOException(src + "\n" + LocalizationManager.GetString("Backend_ConversionFailed"));
            }
        }
        void DoConvert(object sender, RoutedEventArgs e) {
            CheckExistOrCreate(OutputFolder);
            if (items.Count <= 0) {
                return;
            }
            Waiting diag = UiHelpers.CreateWaitingDialog();
            string? finalPathName = null;
            string? convertedPathName = null;
            // Files are converted one after another inside the wait dialog's action.
            // convertedPathName is left holding the last file written, and that is the one
            // selected on success; none written is a failure.
            diag.theAction = () => {
                foreach (PdfFileItem item in items) {
                    string outputPathname = OutputFolder;
                    // Normalises the trailing separator, so "C:\out\" and "C:\out" both become
                    // "C:\out\".
                    outputPathname = outputPathname.TrimEnd('\\');
                    outputPathname = outputPathname.TrimEnd('/');
                    outputPathname += "\\";
                    finalPathName = outputPathname + Path.GetFileNameWithoutExtension(item.FileName)+ ".epub";
                    int suffix = 1;
                    // Avoids overwriting existing files or folders. If report.epub exists, the
                    // next tries are report1.epub, then report2.epub, and so on.
                    while (System.IO.Path.Exists(finalPathName)) {
                        finalPathName = outputPathname + Path.GetFileNameWithoutExtension(item.FileName) + suffix.ToString() + ".epub";
                        suffix++;
                    }
                    int startpage = item.StartPage;
                    int endpage = item.EndPage;
                    // Clamps the requested range to the document. For example, StartPage 0,
                    // EndPage 50 and PageCount 30 give pages 1 to 30. A PageCount of zero or below
                    // leaves endpage below startpage, so that file is skipped.
                    if (startpage < 1) {
                        startpage = 1;
                    }
                    if (endpage > item.PageCount) {
                        endpage = item.PageCount;
                    }
                    if (endpage >= startpage) {
                        callConsoleExe(item.FileName, finalPathName, startpage, endpage);
                        convertedPathName = finalPathName;
                    }
                }
                if (convertedPathName == null) {
                    throw new IOException(LocalizationManager.GetString("Common_OperationFailed"));
                }
            };
            diag.ShowDialog();
            // A non-empty Message means the action threw. Since an exception leaves the foreach
            // loop, files after the failing one are not converted.
            if (diag.Message != "") {
                (System.Windows.Application.Current as App)?.do_stat("PDFToEPub", diag.Message);
                UiHelpers.ShowErrorWithDetail(this, diag.Message);
                return;
            } else {
                (System.Windows.Application.Current as App)?.do_stat("PDFToEPub", items.Count.ToString());
                // Uses the same Explorer /select form as FileLocation, aimed at the last EPUB
                // written.
                string argument = "/select, \"" + convertedPathName + "\"";
                SuccessInfo info = new SuccessInfo(argument);
                info.ShowDialog();
            }
        }
        void PageInputChanged(object sender, TextChangedEventArgs e) {
            // Page text edits can add or clear validation errors, so all bindings, including the
            // convert enable state, are refreshed.
            this.OnPropertyChanged();
            return;
        }
        private void OpenSite(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            ProcessStartInfo info = new ProcessStartInfo(e.Uri.AbsoluteUri);
            // UseShellExecute must be true for the URI to open in the system's default handler
            // instead of being started as a program.
            info.UseShellExecute = true;
            Process.Start(info);
            return;
        }
    }
}
