/*
 * A WPF control that collects PDF files into a list and converts each one to a .pptx in a chosen
 * output folder by running a separate backend executable. Files arrive through the file dialog
 * (AddFiles), the folder dialog (AddFolder), or FileListInputHelper (AddShellFiles). Each path
 * appends PdfFileItem rows whose PageIndex continues from the total pages already listed. The
 * control is its own DataContext and raises PropertyChanged after list or folder changes, so
 * bindings re-read isEnableConvertNow. DoConvert runs the backend once per file, one after
 * another, inside a waiting dialog, then shows either an error or a success dialog.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Linq;
using System.Windows.Media;
using System.Diagnostics;
using Microsoft.Win32;
using System.IO;

namespace QuaroTro
{
    /// <summary>
    /// Interaction logic for PDFToPPT.xaml
    /// </summary>
    public partial class PDFToPPT : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// This is a plain List, so FileList does not see additions or removals on its own; every
        /// method that changes it calls FileList.Items.Refresh() afterwards.
        /// </summary>
        List<PdfFileItem> items;
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// When called with no argument it passes a null name, which WPF treats as every property
        /// having changed, so all bindings on this control are re-evaluated.
        /// </summary>
        protected void OnPropertyChanged(string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        public PDFToPPT()
        {
            InitializeComponent();
            items = new List<PdfFileItem>();
            FileList.ItemsSource = items;
            // Hooks FileList up to FileListInputHelper for PDF input; the files it accepts are
            // handed to AddShellFiles.
            FileListInputHelper.Attach(FileList, this, FileListInputKind.PdfOnly, AddShellFiles);
            OutputFolder = "";
            // Binding to itself lets the XAML reach OutputFolder and isEnableConvertNow on this
            // control.
            this.DataContext = this;
        }
        /// <summary>
        /// Walks up the visual tree from the given element and returns the first element of type T,
        /// which may be the element itself; returns null on a null start or once the root is
        /// passed.
        /// </summary>
        private static T? FindAnchestor<T>(DependencyObject current)
    where T : DependencyObject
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
            }
            while (current != null);
            return null;
        }
        private void OpenFile(object sender, RoutedEventArgs e)
        {
            // The click comes from an element inside a row template, so climbing to its
            // ListViewItem and asking the generator for that container's item yields the data
            // behind the row.
            var item = FindAnchestor<ListViewItem>((DependencyObject)e.OriginalSource);
            if (item == null)
            {
                return;
            }
            var file_name = ((FileItem)FileList.ItemContainerGenerator.ItemFromContainer(item))?.FileName;

            if (file_name == null)
            {
                return;
            }
            // The path is wrapped in quotes so a name containing spaces reaches Explorer as one
            // argument.
            Process.Start("explorer.exe", "\"" + file_name + "\"");
        }
        private void FileLocation(object sender, RoutedEventArgs e)
        {
            var item = FindAnchestor<ListViewItem>((DependencyObject)e.OriginalSource);
            if (item == null)
            {
                return;
            }
            var file_name = ((FileItem)FileList.ItemContainerGenerator.ItemFromContainer(item))?.FileName;

            if (file_name == null)
            {
                return;
            }
            // With "/select," Explorer opens the containing folder and highlights the file.
            string args = "/select, \"" + file_name + "\"";

            Process.Start("explorer.exe", args);
        }
        private void DeleteFile(object sender, RoutedEventArgs e)
        {
            var item = FindAnchestor<ListViewItem>((DependencyObject)e.OriginalSource);
            if (item == null)
            {
                return;
            }
            var scrItem = ((PdfFileItem)FileList.ItemContainerGenerator.ItemFromContainer(item));
            if (scrItem == null)
            {
                return;
            }
            items.Remove(scrItem);
            // Page indices are renumbered as a running sum from 1, and a non-positive page count
            // adds nothing; for example, counts 3, -1, 5 give indices 1, 4, 4.
            int pgindex = 1;
            foreach (var pgitem in items)
            {
                pgitem.PageIndex = pgindex;
                pgindex += Math.Max(pgitem.PageCount, 0);
            }
            FileList.Items.Refresh();
            OnPropertyChanged();
        }
        private void ChooseOutPutFolder(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog
            {
                AddToRecent = false,
                Multiselect = false
            };
            bool? result = dialog.ShowDialog();

            if (result == true)
            {
                OutputFolder = dialog.FolderName;
                OnPropertyChanged();
            }
        }

        private void AddFiles(object sender, RoutedEventArgs e) //按钮调用
        {
            var dialog = new OpenFileDialog();
            dialog.DefaultExt = ".pdf";
            dialog.Filter = FileDialogFilters.PdfOnly;
            dialog.Multiselect = true;
            if (dialog.ShowDialog() == true)
            {

                string[] files = dialog.FileNames;

                // New files start after the pages already listed: with items of 10 and 4 pages,
                // the first new file gets index 15.
                int pg = 1;
                foreach (var fileItem in items)
                {
                    pg += Math.Max(fileItem.PageCount, 0);
                }
                foreach (string filename in files)
                {
                    // A count of zero or less still adds the item, but its row is coloured red.
                    int pgc = PdfiumExtendLib.get_file_page_count(filename, "");
                    var item = new PdfFileItem()
                    {
                        FileName = filename,
                        BackgroundColor = pgc <= 0 ? new SolidColorBrush(System.Windows.Media.Colors.Red) : new SolidColorBrush(System.Windows.Media.Colors.White),
                        PageCount = pgc,
                        PageIndex = pg,
                        EndPage = pgc,
                        StartPage = 1
                    };
                    // Math.Max keeps a failed count from moving the indices of later files
                    // backwards.
                    pg += Math.Max(pgc, 0);
                    item.UpdateDateTime = File.GetLastWriteTime(filename);
                    items.Add(item);
                }
            }
            FileList.Items.Refresh();
            // Only isEnableConvertNow is notified here, since adding files can make conversion
            // possible.
            OnPropertyChanged(nameof(isEnableConvertNow));
        }
        private void AddFolder(object sender, RoutedEventArgs e) //按钮调用
        {
            var dialog = new OpenFolderDialog
            {
                AddToRecent = false,
                Multiselect = true
            };

            if (dialog.ShowDialog() == true)
            {
                int pg = 1;

                foreach (var fileItem in items)
                {
                    pg += Math.Max(fileItem.PageCount, 0);
                }
                var foloders = dialog.FolderNames;
                foreach (var folder in foloders)
                {
                    // Directory.GetFiles lists only the top level of each chosen folder;
                    // subfolders are not searched.
                    string[] files = Directory.GetFiles(folder);
                    foreach (string filename in files)
                    {
                        // The match ignores case, so ".PDF" files are included.
                        if (filename.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                        {
                            int pgc = PdfiumExtendLib.get_file_page_count(filename, null);
                            // Files with no readable pages are skipped without notice, so every
                            // row added here has a positive count.
                            if (pgc > 0)
                            {
                                var item = new PdfFileItem()
                                {
                                    FileName = filename,
                                    BackgroundColor = pgc == 0 ? new SolidColorBrush(System.Windows.Media.Colors.Red) : new SolidColorBrush(System.Windows.Media.Colors.White),
                                    PageCount = pgc,
                                    PageIndex = pg,
                                    EndPage = pgc,
                                    StartPage = 1
                                };
                                pg += pgc;
                                item.UpdateDateTime = File.GetLastWriteTime(filename);
                                items.Add(item);
                            }
                        }
                    }
                }
                FileList.Items.Refresh();
                OnPropertyChanged();
            }
        }

        private void AddShellFiles(IReadOnlyList<FileListInputFile> files)
        {
            // The factory receives each file together with the page index AppendItems gives it,
            // and builds the row the same way AddFiles does.
            FileListInputHelper.AppendItems(items, files, (file, pageIndex) => new PdfFileItem()
            {
                FileName = file.FileName,
                BackgroundColor = file.PageCount <= 0 ? new SolidColorBrush(System.Windows.Media.Colors.Red) : new SolidColorBrush(System.Windows.Media.Colors.White),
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
            // Editing the folder text rechecks whether conversion can start.
            OnPropertyChanged(nameof(isEnableConvertNow));
        }
        private void CheckExistOrCreate(string OutputFolder)
        {
            // Directory.CreateDirectory also creates any missing parent folders.
            if (!Directory.Exists(OutputFolder))
                Directory.CreateDirectory(OutputFolder);
        }
        /// <summary>
        /// True only when OutputFolder parses as a path, is rooted, at least one file is listed,
        /// and no element in this control's visual tree has a validation error. For example,
        /// "C:\out" can pass, while "out" is relative and returns false.
        /// </summary>
        public bool isEnableConvertNow
        {
            get
            {
                try
                {
                    // GetFullPath throws on a malformed path; the catch turns that into false.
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
                if (this.items.Count > 0 && IsValid(this))
                {
                    return true;
                }
                return false;
            }
        }
        public string OutputFolder { get; set; }




        private void ClearFiles(object sender, RoutedEventArgs e)
        {
            items.Clear();
            FileList.Items.Refresh();
            OnPropertyChanged();
        }
        /// <summary>
        /// A depth-first walk over the visual tree that stops at the first element whose
        /// Validation.HasError is set; a null parent counts as valid.
        /// </summary>
        public static bool IsValid(DependencyObject parent)
        {
            // Validate all the bindings on the parent
            if (parent == null)
            {
                return true;
            }
            if (Validation.GetHasError(parent))
            {

                return false;
            }

            // Validate all the bindings on the children
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i != count; ++i)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (!IsValid(child)) { return false; }
            }
            return true;

        }
        /// <summary>
        /// Makes the same check over the logical tree, where OfType drops children that are not
        /// dependency objects, such as plain strings.
        /// </summary>
        private static bool IsValidOld(DependencyObject obj)
        {
            // The dependency object is valid if it has no errors, and all
            // of its children (that are dependency objects) are error-free.
            return !Validation.GetHasError(obj) &&
                LogicalTreeHelper.GetChildren(obj)
                .OfType<DependencyObject>()
                .All(IsValidOld);
        }
        /// <summary>
        /// Runs publish\PDFOfficeBack.exe, found beside the assembly, with the arguments mode,
        /// source, output, start page and end page, and waits for it to exit.
        /// </summary>
        private void callConsoleExe(string src, string obj, int startpage, int endpage)
        {
            ProcessStartInfo cmd_psi = new ProcessStartInfo();
            string exepath = System.Reflection.Assembly.GetExecutingAssembly().Location;
            // Assembly.Location is empty in single-file deployments. GetDirectoryName of the base
            // directory, which ends in a separator, then yields that directory itself.
            if (exepath == "")
            {
                exepath = AppContext.BaseDirectory;
            }
            cmd_psi.FileName = System.IO.Path.GetDirectoryName(exepath) + "\\publish\\PDFOfficeBack.exe";
            cmd_psi.WorkingDirectory = System.IO.Path.GetDirectoryName(exepath) + "\\publish";
            // ArgumentList quotes each entry as needed, so paths with spaces reach the backend
            // intact.
            cmd_psi.ArgumentList.Add("PDFToPPTX");
            cmd_psi.ArgumentList.Add(src);
            cmd_psi.ArgumentList.Add(obj);
            cmd_psi.ArgumentList.Add(startpage.ToString());
            cmd_psi.ArgumentList.Add(endpage.ToString());
            cmd_psi.UseShellExecute = false;
            cmd_psi.CreateNoWindow = true;
            cmd_psi.WindowStyle = ProcessWindowStyle.Hidden;

            using Process? cmd = Process.Start(cmd_psi);
            // The wait blocks the waiting dialog's action, so files are converted strictly one at
            // a time.
            cmd.WaitForExit();
            // A failed file ends the run, with its name in the message.
            if (cmd.ExitCode != 0)
            {
                throw new IOException(src + "\n" + LocalizationManager.GetString("Backend_ConversionFailed"));
            }
        }
        private void DoConvert(object sender, RoutedEventArgs e)
        {
            // The folder is created before the empty-list check, so it exists even when nothing is
            // converted.
            CheckExistOrCreate(OutputFolder);

            if (items.Count <= 0)
            {
                return;
            }
            Waiting waiting = UiHelpers.CreateWaitingDialog();
            // Holds the last output path named; convertedPathName the last one written, which
            // the success dialog shows. None written is a failure.
            string finalPathName = null;
            string convertedPathName = null;
            // An exception thrown in this action stops the remaining files. The code treats a
            // non-empty waiting.Message afterwards as failure.
            waiting.theAction = () =>
            {
                foreach (var scrItem in items)
                {
                    string folder = OutputFolder;
                    // Trailing separators are stripped and one backslash is added, so both
                    // "D:\out\" and "D:\out" become "D:\out\".
                    folder = folder.TrimEnd('\\');
                    folder = folder.TrimEnd('/');
                    folder += "\\";
                    finalPathName = folder + System.IO.Path.GetFileNameWithoutExtension(scrItem.FileName) + ".pptx";
                    int newNameCount = 1;
                    // When the name is taken, a number is appended and raised until the path is
                    // free: report.pptx, then report1.pptx, then report2.pptx.
                    while (System.IO.Path.Exists(finalPathName))
                    {
                        finalPathName = folder + System.IO.Path.GetFileNameWithoutExtension(scrItem.FileName) + newNameCount.ToString() + ".pptx";
                        newNameCount++;
                    }
                    int startpage = scrItem.StartPage;
                    int endpage = scrItem.EndPage;
                    // The range is clamped to 1..PageCount: a start of 0 and an end of 12 on a
                    // 10-page file become 1..10. A non-positive PageCount makes endpage smaller
                    // than startpage, so that file is skipped.
                    if (startpage < 1) startpage = 1;
                    if (endpage > scrItem.PageCount) endpage = scrItem.PageCount;
                    if (endpage >= startpage)
                    {
                        callConsoleExe(scrItem.FileName, finalPathName, startpage, endpage);
                        convertedPathName = finalPathName;
                    }
                }
                if (convertedPathName == null)
                {
                    throw new IOException(LocalizationManager.GetString("Common_OperationFailed"));
                }
            };
            waiting.ShowDialog();
            // On failure the message is recorded through do_stat and shown, and the success dialog
            // is not opened.
            if (waiting.Message != "")
            {
                if (System.Windows.Application.Current is App app)
                {
                    app.do_stat("PDFToPPT", waiting.Message);
                }
                UiHelpers.ShowErrorWithDetail(this, waiting.Message);
                return;
            }
            if (System.Windows.Application.Current is App app2)
            {
                // The recorded figure is the number of listed files, including any whose range was
                // skipped.
                app2.do_stat("PDFToPPT", items.Count.ToString());
            }

            string args = "/select, \"" + convertedPathName + "\"";
            // SuccessInfo receives an Explorer "/select," argument that points at the last file
            // written.
            SuccessInfo si = new SuccessInfo(args);
            si.ShowDialog();
        }
        private void OpenSite(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // UseShellExecute lets the shell open the link in the default browser.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }




        private void PageInputChanged(object sender, TextChangedEventArgs e)
        {
            // Edits to a page range refresh every binding, so isEnableConvertNow picks up any
            // validation error on the new value.
            OnPropertyChanged();
        }
    }
}
