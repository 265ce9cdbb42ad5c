/*
 * Lets the user collect PDF files through file and folder dialogs or shell input, shows them in
 * FileList, and converts each one to an HTML file by starting a helper executable once per file.
 * Each item's PageIndex is a running 1-based position: the sum of the positive page counts of the
 * items before it, plus one. The add and delete paths recompute or continue that sum. Because the
 * list is a plain List, every change is followed by FileList.Items.Refresh and a PropertyChanged
 * event so the view and isEnableConvertNow are read again.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using Process = System.Diagnostics.Process;

namespace QuaroTro
{
    /// <summary>
    /// PDFToHtml.xaml  的交互逻辑
    /// </summary>
    public partial class PDFToHtml : System.Windows.Controls.UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// With no name the event carries a null property name, which WPF treats as "all properties
        /// changed", so every binding on this control, isEnableConvertNow included, is
        /// re-evaluated.
        /// </summary>
        protected void OnPropertyChanged(string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// FileList.ItemsSource points at this same instance, so it is only ever mutated, never
        /// replaced, and each mutation needs a manual Refresh.
        /// </summary>
        List<PdfFileItem> items;
        public PDFToHtml()
        {
            InitializeComponent();
            items = new List<PdfFileItem>();
            FileList.ItemsSource = items;
            // Registers PDF-only shell input on the list and hands the accepted files to
            // AddShellFiles.
            FileListInputHelper.Attach(
                FileList,
                this,
                FileListInputKind.PdfOnly,
                AddShellFiles);
            // Starts empty, so isEnableConvertNow stays false until a rooted folder is entered or
            // chosen.
            OutputFolder = "";
            // Bindings in the XAML resolve against this control, so OutputFolder and
            // isEnableConvertNow bind directly.
            DataContext = this;
        }
        /// <summary>
        /// Climbs visual parents from the given element until one is of type T, and returns null
        /// when the root is passed without a match, such as a click outside any row.
        /// </summary>
        private static T FindAnchestor<T>(DependencyObject current) where T : DependencyObject
        {
            if (current == null)
                return null;
            do
            {
                if (current is T)
                {
                    return (T)current;
                }
                current = VisualTreeHelper.GetParent(current);
            }
            while (current != null);
            return null;
        }


        private void OpenFile(object sender, RoutedEventArgs e)
        {
            // OriginalSource is the innermost element that was clicked, such as text inside a row
            // template, so the code walks up to the row container.
            ListViewItem lv = FindAnchestor<ListViewItem>((DependencyObject)e.OriginalSource);
            if (lv == null)
                return;
            // Maps the row container back to the data item bound to it.
            FileItem fi = (FileItem)FileList.ItemContainerGenerator.ItemFromContainer(lv);
            if (fi == null)
                return;
            // Quoting keeps a path with spaces as a single Explorer argument, so Explorer opens
            // the file with its associated program.
            System.Diagnostics.Process.Start("explorer.exe", "\"" + fi.FileName + "\"");
        }
        private void FileLocation(object sender, RoutedEventArgs e)
        {
            ListViewItem lv = FindAnchestor<ListViewItem>((DependencyObject)e.OriginalSource);
            if (lv == null)
                return;
            FileItem fi = (FileItem)FileList.ItemContainerGenerator.ItemFromContainer(lv);
            if (fi == null)
                return;
            // The /select switch opens the containing folder with this file highlighted.
            String param = "/select, \"" + fi.FileName + "\"";
            System.Diagnostics.Process.Start("explorer.exe", param);
        }
        private void DeleteFile(object sender, RoutedEventArgs e)
        {
            ListViewItem lv = FindAnchestor<ListViewItem>((DependencyObject)e.OriginalSource);
            if (lv == null)
                return;
            PdfFileItem fi = (PdfFileItem)FileList.ItemContainerGenerator.ItemFromContainer(lv);
            if (fi == null)
                return;
            items.Remove(fi);
            // Rebuilds PageIndex after removal. For counts 5, -1 and 3 the indices become 1, 6 and
            // 6, because an unreadable file with a negative count adds nothing.
            int pageindex = 1;
            foreach (PdfFileItem item in items)
            {
                item.PageIndex = pageindex;
                pageindex += Math.Max(item.PageCount, 0);
            }
            FileList.Items.Refresh();
            OnPropertyChanged();
        }
        private void ChooseOutPutFolder(object sender, RoutedEventArgs e)
        {
            OpenFolderDialog dlg = new OpenFolderDialog();
            dlg.AddToRecent = false;
            dlg.Multiselect = false;
            if (dlg.ShowDialog() == true)
            {
                OutputFolder = dlg.FolderName;
                OnPropertyChanged();
            }
        }
        private void AddFiles(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.DefaultExt = ".pdf";
            dlg.Filter = FileDialogFilters.PdfOnly;
            dlg.Multiselect = true;
            if (dlg.ShowDialog() == true)
            {
                String[] fileNames = dlg.FileNames;

                // New files continue after the existing ones. With existing counts 4 and 10, the
                // first new file gets index 15.
                int pageindex = 1;
                foreach (PdfFileItem item in items)
                {
                    pageindex += Math.Max(item.PageCount, 0);
                }
                foreach (String file in fileNames)
                {
                    // A count of zero or less marks the file red, but it is still added here,
                    // unlike in AddFolder.
                    int pagecount = PdfiumExtendLib.get_file_page_count(file, "");
                    PdfFileItem pdffile = new PdfFileItem
                    {
                        FileName = file,
                        BackgroundColor = (pagecount <= 0) ? new SolidColorBrush(Colors.Red) : new SolidColorBrush(Colors.White),
                        PageCount = pagecount,
                        PageIndex = pageindex,
                        EndPage = pagecount,
                        StartPage = 1
                    };
                    // Math.Max stops a negative count from pulling later indices backwards.
                    pageindex += Math.Max(pagecount, 0);
                    pdffile.UpdateDateTime = File.GetLastWriteTime(file);
                    items.Add(pdffile);
                }
            }
            // Runs even when the dialog was cancelled, which is harmless because nothing changed.
            FileList.Items.Refresh();
            OnPropertyChanged("isEnableConvertNow");
        }
        private void AddFolder(object sender, RoutedEventArgs e)
        {
            OpenFolderDialog dlg = new OpenFolderDialog();
            dlg.AddToRecent = false;
            dlg.Multiselect = true;
            if (dlg.ShowDialog() == true)
            {
                int pageindex = 1;
                foreach (PdfFileItem item in items)
                {
                    pageindex += Math.Max(item.PageCount, 0);
                }
                String[] folders = dlg.FolderNames;
                foreach (String folder in folders)
                {
                    // Not recursive, so only files directly inside each chosen folder are
                    // considered.
                    String[] allfile = Directory.GetFiles(folder);
                    foreach (String f in allfile)
                    {
                        // Matches ".pdf" in any letter case.
                        if (f.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                        {
                            int pagecount = PdfiumExtendLib.get_file_page_count(f, null);
                            // Files without a positive page count are dropped entirely in this
                            // path instead of being listed in red.
                            if (pagecount > 0)
                            {
                                PdfFileItem pdffile = new PdfFileItem
                                {
                                    FileName = f,
                                    BackgroundColor = (pagecount == 0) ? new SolidColorBrush(Colors.Red) : new SolidColorBrush(Colors.White),
                                    PageCount = pagecount,
                                    PageIndex = pageindex,
                                    EndPage = pagecount,
                                    StartPage = 1
                                };
                                pageindex += pagecount;
                                pdffile.UpdateDateTime = File.GetLastWriteTime(f);
                                items.Add(pdffile);
                            }
                        }
                    }
                }
                // Refreshes only when the dialog was accepted and items may have been added.
                FileList.Items.Refresh();
                OnPropertyChanged();
            }
        }
        private void AddShellFiles(IReadOnlyList<FileListInputFile> files)
        {
            // The factory builds each item the same way AddFiles does, taking the page index that
            // AppendItems supplies for that file.
            FileListInputHelper.AppendItems(
                items,
                files,
                (file, pageIndex) => new PdfFileItem
                {
                    FileName = file.FileName,
                    BackgroundColor = (file.PageCount <= 0) ? new SolidColorBrush(Colors.Red) : new SolidColorBrush(Colors.White),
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
        /// Editing the output folder text re-evaluates whether conversion may start.
        /// </summary>
        private void FolderChanged(object sender, TextChangedEventArgs e)
        {
            OnPropertyChanged("isEnableConvertNow");
        }
        /// <summary>
        /// The parameter shadows the OutputFolder property. CreateDirectory also creates any
        /// missing parent folders.
        /// </summary>
        private void CheckExistOrCreate(String OutputFolder)
        {
            if (!Directory.Exists(OutputFolder))
            {
                Directory.CreateDirectory(OutputFolder);
            }
        }

        /// <summary>
        /// True only when OutputFolder is a rooted path that GetFullPath accepts, at least one item
        /// is listed, and no element in this control's visual tree has a validation error. For
        /// example, "out\html" gives false because it is relative, while "C:\out" with one valid
        /// file gives true.
        /// </summary>
        public bool isEnableConvertNow
        {
            get
            {
                try
                {
                    // The result is discarded. The call serves only as a check, because it throws
                    // on empty or malformed paths, and the catch turns that into false.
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
        public String OutputFolder { get; set; }
        private void ClearFiles(object sender, RoutedEventArgs e)
        {
            items.Clear();
            FileList.Items.Refresh();
            OnPropertyChanged();
        }
        /// <summary>
        /// Depth-first over the visual tree. It stops at the first element with a validation error,
        /// and a null node counts as valid.
        /// </summary>
        public static bool IsValid(DependencyObject parent)
        {
            if (parent == null) return true;
            if (Validation.GetHasError(parent))
                return false;
            // Validate all the bindings on the children
            for (int i = 0; i != VisualTreeHelper.GetChildrenCount(parent); ++i)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (!IsValid(child)) { return false; }
            }
            return true;
        }
        static bool IsValidOld(DependencyObject obj)
        {
            return !Validation.GetHasError(obj) &&
            LogicalTreeHelper.GetChildren(obj).OfType<DependencyObject>().All(IsValidOld);
        }
        /// <summary>
        /// Runs publish\PDFOfficeBack.exe beside the application, passing mode, source, target and
        /// page range, with no visible window.
        /// </summary>
        private void callConsoleExe(string src, string obj, int startpage, int endpage)
        {
            System.Diagnostics.ProcessStartInfo processInfo = new System.Diagnostics.ProcessStartInfo();

            String strWorkPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
            // For a single-file app the assembly Location is an empty string. The base directory
            // ends in a separator, so GetDirectoryName of "C:\app\" still yields "C:\app".
            if (strWorkPath == "")
                strWorkPath = AppContext.BaseDirectory;
            processInfo.FileName = Path.GetDirectoryName(strWorkPath) + "\\publish\\PDFOfficeBack.exe";
            processInfo.WorkingDirectory = Path.GetDirectoryName(strWorkPath) + "\\publish";
            // Each ArgumentList entry is quoted on its own, so source and target paths with spaces
            // reach the helper intact.
            processInfo.ArgumentList.Add("PDFToHtml");
            processInfo.ArgumentList.Add(src);
            processInfo.ArgumentList.Add(obj);
            processInfo.ArgumentList.Add(startpage.ToString());
            processInfo.ArgumentList.Add(endpage.ToString());
            processInfo.UseShellExecute = false;
            processInfo.CreateNoWindow = true;
            processInfo.WindowStyle = ProcessWindowStyle.Hidden;
            using System.Diagnostics.Process p = System.Diagnostics.Process.Start(processInfo);
            // Waiting for the helper here means files are converted one at a time, in list order,
            // inside the waiting dialog's action. A failed file ends the run.
            p.WaitForExit();
            // Any nonzero exit becomes an IOException that names the source file.
            if (p.ExitCode != 0)
                throw new IOException(src + "\n" + LocalizationManager.GetString("Backend_ConversionFailed"));
        }

        private void DoConvert(object sender, RoutedEventArgs e)
        {
            // The folder is created before the empty-list check, so it is created even when
            // nothing will be converted.
            CheckExistOrCreate(OutputFolder);
            if (items.Count <= 0)
                return;

            Waiting w = UiHelpers.CreateWaitingDialog();
            String finalPathName = null;
            String convertedPathName = null;
            // The action runs while the waiting dialog is shown. finalPathName and
            // convertedPathName are captured, so the success branch can read the last target.
            w.theAction = () =>
            {
                foreach (PdfFileItem item in items)
                {
                    String folder = OutputFolder;
                    // Normalises the trailing separator, so "C:\out\" and "C:\out/" both become
                    // "C:\out\" before the file name is appended.
                    folder = folder.TrimEnd('\\');
                    folder = folder.TrimEnd('/');
                    folder += "\\";
                    finalPathName = folder + System.IO.Path.GetFileNameWithoutExtension(item.FileName) + ".html";
                    int idx = 1;
                    // Avoids overwriting existing files and folders. If report.html exists, the
                    // names tried next are report1.html, report2.html and so on, with the number
                    // appended directly to the name.
                    while (System.IO.Path.Exists(finalPathName))
                    {
                        finalPathName = folder + System.IO.Path.GetFileNameWithoutExtension(item.FileName) + idx.ToString() + ".html";//每次改变个数值
                        idx++;
                    }

                    int startpage = item.StartPage;
                    int endpage = item.EndPage;
                    // Clamps the requested range to the document. For a 12-page file with
                    // StartPage 0 and EndPage 50, pages 1 to 12 are converted.
                    if (startpage < 1)
                        startpage = 1;
                    if (endpage > item.PageCount)
                        endpage = item.PageCount;
                    // An unreadable file has a page count of zero or less, so its end page falls
                    // below 1 and it is skipped without calling the helper.
                    if (endpage >= startpage)
                    {
                        callConsoleExe(item.FileName, finalPathName, startpage, endpage);
                        convertedPathName = finalPathName;
                    }
                }
                // A run that wrote no file is a failure.
                if (convertedPathName == null)
                    throw new IOException(LocalizationManager.GetString("Common_OperationFailed"));
            };
            w.ShowDialog();
            // A non-empty Message is treated as a failed run: it is recorded through do_stat and
            // shown with its detail.
            if (w.Message != "")
            {
                App? app = Application.Current as App;
                if (app != null)
                {
                    app.do_stat("PDFToHtml", w.Message);
                }
                UiHelpers.ShowErrorWithDetail(this, w.Message);
            }
            else
            {
                App? app = Application.Current as App;
                if (app != null)
                {
                    // Records the count of every listed item, including any skipped for an empty
                    // page range.
                    app.do_stat("PDFToHtml", items.Count.ToString());
                }
                // convertedPathName holds the target of the last file written, so only that file
                // is selected when its location is opened.
                String param = "/select, \"" + convertedPathName + "\"";
                SuccessInfo frm = new SuccessInfo(param);
                frm.ShowDialog();
            }
        }

        /// <summary>
        /// Page range edits re-run validation, so the convert button follows the field errors.
        /// </summary>
        private void PageInputChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            OnPropertyChanged();
        }

        private void OpenSite(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // Shell execution is required here so the link opens in the default browser rather
            // than being started as a program.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }
    }
}
