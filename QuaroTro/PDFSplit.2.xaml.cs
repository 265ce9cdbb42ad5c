/*
 * Provides the split screen: PDF files are gathered into a list from a file dialog, a folder scan
 * or shell input, each with its page count and the one-based position of its first page in the
 * combined sequence. The user picks an output folder and one of two modes, every N pages or at
 * listed page numbers, and the bound isEnableConvertNow property decides whether splitting may
 * start. DoConvert checks the page list text, then in a waiting dialog splits each file through
 * PdfiumExtendLib into its own new subfolder. The control is its own DataContext, and the many
 * unnamed OnPropertyChanged calls refresh every binding after a change.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Navigation;

namespace QuaroTro
{
    public partial class PDFSplit : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// A plain List raises no change events, so each edit is followed by
        /// FileList.Items.Refresh; files with a page count of zero or less add nothing to the
        /// running page positions.
        /// </summary>
        List<FileItem> items = null;

        public PDFSplit()
        {
            InitializeComponent();
            items = new List<FileItem>();
            FileList.ItemsSource = items;

            // Files arriving through FileListInputHelper, restricted to PDFs, are handed to
            // AddShellFiles.
            FileListInputHelper.Attach(FileList, this, FileListInputKind.PdfOnly, AddShellFiles);
            OutputFolder = "";
            // Every-N-pages mode starts with N = 1.
            SplitByPage = 1;

            this.DataContext = this;
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        /// <summary>
        /// Walks up the visual tree from the element that raised the event, including that element
        /// itself, and returns the first T found, or null at the root.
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
        void OpenFile(object sender, RoutedEventArgs e)
        {
            // The event comes from inside a row, so the row container is found first and then
            // mapped back to its FileItem.
            ListViewItem? item = FindAnchestor<ListViewItem>((DependencyObject)e.OriginalSource);
            if (item == null)
            {
                return;
            }
            var f = (FileItem?)FileList.ItemContainerGenerator.ItemFromContainer(item);
            if (f == null)
            {
                return;
            }
            // The path is quoted so that names with spaces reach Explorer as one argument.
            Process.Start("explorer.exe", "\"" + f.FileName + "\"");
        }
        void FileLocation(object sender, RoutedEventArgs e)
        {
            ListViewItem? item = FindAnchestor<ListViewItem>((DependencyObject)e.OriginalSource);
            if (item == null)
            {
                return;
            }
            var f = (FileItem?)FileList.ItemContainerGenerator.ItemFromContainer(item);
            if (f == null)
            {
                return;
            }
            // The /select switch opens the containing folder with the file highlighted.
            string argument = "/select, \"" + f.FileName + "\"";
            Process.Start("explorer.exe", argument);
        }
        void DeleteFile(object sender, RoutedEventArgs e)
        {
            ListViewItem? item = FindAnchestor<ListViewItem>((DependencyObject)e.OriginalSource);
            if (item == null)
            {
                return;
            }
            var f = (FileItem?)FileList.ItemContainerGenerator.ItemFromContainer(item);
            if (f == null)
            {
                return;
            }

            items.Remove(f);
            // Positions are renumbered after a removal: files of 3, 5 and 2 pages start at 1, 4
            // and 9, and removing the first leaves 1 and 6.
            int start_index = 1;
            foreach (FileItem fi in items)
            {
                fi.PageIndex = start_index;
                start_index += Math.Max(fi.PageCount, 0);
            }
            FileList.Items.Refresh();
            OnPropertyChanged();
        }
        void ChooseOutPutFolder(object sender, RoutedEventArgs e)
        {
            OpenFolderDialog openFolderDialog = new OpenFolderDialog();
            openFolderDialog.AddToRecent = false;
            openFolderDialog.Multiselect = false;
            if (openFolderDialog.ShowDialog() == true)
            {
                this.OutputFolder = openFolderDialog.FolderName;
                OnPropertyChanged();
            }
        }
        void AddFiles(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.DefaultExt = ".pdf";
            openFileDialog.Filter = FileDialogFilters.PdfOnly;
            openFileDialog.Multiselect = true;

            // Display OpenFileDialog by calling ShowDialog method;
            Nullable<bool> result = openFileDialog.ShowDialog();

            if (result == true)
            {
                string[] fileNames = openFileDialog.FileNames;

                // New files continue after the existing ones: with files of 3 and 5 pages present,
                // the next starts at page 9.
                int start_index = 1;
                foreach (FileItem fileItem in items)
                {
                    start_index += Math.Max(fileItem.PageCount, 0);
                }
                foreach (string fileName in fileNames)
                {
                    // Files whose page count comes back zero or negative are still listed, shown
                    // in red, and add no pages to the positions.
                    int pageCount = PdfiumExtendLib.get_file_page_count(fileName, "");
                    FileItem fi = new FileItem()
                    {
                        FileName = fileName,
                        BackgroundColor = pageCount <= 0 ? new SolidColorBrush(Colors.Red) : new SolidColorBrush(Colors.White),
                        PageCount = pageCount,
                        PageIndex = start_index
                    };
                    start_index += Math.Max(pageCount, 0);
                    fi.UpdateDateTime = System.IO.File.GetLastWriteTime(fileName);
                    items.Add(fi);
                }
            }

            FileList.Items.Refresh();
            // Only the enable state is re-evaluated here, and this runs even when the dialog was
            // cancelled.
            OnPropertyChanged(nameof(isEnableConvertNow));
        }

        void AddFolder(object sender, RoutedEventArgs e)
        {
            OpenFolderDialog openFolderDialog = new OpenFolderDialog();
            openFolderDialog.AddToRecent = false;
            openFolderDialog.Multiselect = true;

            // Display OpenFileDialog by calling ShowDialog method;
            Nullable<bool> result = openFolderDialog.ShowDialog();

            if (result == true)
            {
                int start_index = 1;
                foreach (FileItem fi in items)
                {
                    start_index += Math.Max(fi.PageCount, 0);
                }

                string[] foldNames = openFolderDialog.FolderNames;
                foreach (string foldName in foldNames)
                {
                    // Only files directly inside each chosen folder are read, not subfolders, and
                    // only those ending in .pdf in any letter case.
                    string[] fileNames = Directory.GetFiles(foldName);
                    foreach (string fileName in fileNames)
                    {
                        if (fileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                        {
                            int pageCount = PdfiumExtendLib.get_file_page_count(fileName, null);
                            // Unlike AddFiles, this leaves out files with no readable pages
                            // altogether.
                            if (pageCount > 0)
                            {
                                FileItem fi = new FileItem()
                                {
                                    FileName = fileName,
                                    BackgroundColor = pageCount == 0 ? new SolidColorBrush(Colors.Red) : new SolidColorBrush(Colors.White),
                                    PageCount = pageCount,
                                    PageIndex = start_index
                                };
                                start_index += pageCount;
                                fi.UpdateDateTime = System.IO.File.GetLastWriteTime(fileName);
                                items.Add(fi);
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
            // The factory receives each incoming file with the page position chosen for it and
            // builds the row the same way AddFiles does.
            FileListInputHelper.AppendItems(items, files, (file, pageIndex) => new FileItem()
            {
                FileName = file.FileName,
                BackgroundColor = file.PageCount <= 0 ? new SolidColorBrush(Colors.Red) : new SolidColorBrush(Colors.White),
                PageCount = file.PageCount,
                PageIndex = pageIndex,
                UpdateDateTime = file.UpdateDateTime
            });

            FileList.Items.Refresh();
            OnPropertyChanged();
        }
        void FolderChanged(object sender, TextChangedEventArgs e)
        {
            OnPropertyChanged(nameof(isEnableConvertNow));
        }

        void CheckExistOrCreate(string OutputFolder)
        {
            // CreateDirectory also builds any missing parent folders.
            if (!Directory.Exists(OutputFolder))
            {
                Directory.CreateDirectory(OutputFolder);
            }
        }

        /// <summary>
        /// True only with an absolute output folder, at least one file and no validation error in
        /// whichever count boxes are enabled; a relative path such as "out" fails the rooted test,
        /// and a null or malformed path makes GetFullPath throw, which is caught and also yields
        /// false.
        /// </summary>
        public bool isEnableConvertNow
        {
            get
            {
                try
                {
                    string full_path = System.IO.Path.GetFullPath(OutputFolder);
                    if (!System.IO.Path.IsPathRooted(OutputFolder))
                    {
                        return false;
                    }
                }
                catch
                {
                    return false;
                }

                if (items.Count > 0)
                {
                    // A disabled box is skipped, so only the box of the chosen mode must validate.
                    if (IsValid(PageCountBox) || !PageCountBox.IsEnabled)
                    {
                        if (IsValid(PageSpotsBox) || !PageSpotsBox.IsEnabled)
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
        }

        public string OutputFolder { get; set; }

        void ClearFiles(object sender, RoutedEventArgs e)
        {
            items.Clear();
            FileList.Items.Refresh();
            OnPropertyChanged();
        }

        /// <summary>
        /// Recursive function to check binding validation errors
        /// </summary>
        /// <param name="parent"></param>
        /// <returns></returns>
        public static bool IsValid(DependencyObject parent)
        {
            if (parent == null)
            {
                return true;
            }

            if (Validation.GetHasError(parent))
            {
                return false;
            }

            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            // The search is depth-first and stops at the first child carrying an error.
            for (int i = 0; i < childrenCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (!IsValid(child))
                {
                    return false;
                }
            }

            return true;
        }

        void DoConvert(object sender, RoutedEventArgs e)
        {
            // The output folder is created before the empty-list check, so it appears even when
            // nothing is split.
            CheckExistOrCreate(OutputFolder);

            if (items.Count <= 0)
            {
                return;
            }

            uint[]? spotsArray = null;
            // The mode follows which box SplitTypeSelected enabled.
            bool isBySpot = PageSpotsBox.IsEnabled;
            if (isBySpot)
            {
                if (string.IsNullOrEmpty(SplitByPageSpots))
                {
                    return;
                }

                // The whole text must be whitespace-separated numbers, and group 1 captures each
                // one with its surrounding blanks: for "3 7 12" the captures are "3 ", "7 " and
                // "12", which int.TryParse accepts with the blanks.
                Match match = Regex.Match(SplitByPageSpots, spopts_pattern);

                if (!match.Success)
                {
                    return;
                }

                if (match.Groups.Count < 2)
                {
                    return;
                }

                Group g = match.Groups[1];
                if (g != null)
                {
                    spotsArray = new uint[g.Captures.Count];
                    int i = 0;
                    int last = 0;
                    foreach (Capture c in g.Captures)
                    {
                        string s = c.Value;
                        if (string.IsNullOrEmpty(s))
                        {
                            return;
                        }

                        if (!int.TryParse(s, out int si))
                        {
                            return;
                        }
                        // Spots must rise strictly and be above zero, because last starts at 0: "3
                        // 7" passes, while "7 3", "3 3" and "0 4" end the method without any
                        // message.
                        if (si <= last)
                        {
                            return;
                        }
                        last = si;
                        spotsArray[i] = (uint)si;
                        ++i;
                    }
                }
                else
                {
                    return;
                }
            }

            Waiting w = UiHelpers.CreateWaitingDialog();

            // Holds the folder that the success dialog later selects: the last subfolder created,
            // or the output folder itself if every file was skipped.
            string okfinalPathName = OutputFolder;

            w.theAction = () =>
            {
                foreach (var item in items)
                {
                    var pathName = OutputFolder;
                    // The base path gets exactly one trailing backslash, so "C:\out" and "C:\out\"
                    // both become "C:\out\".
                    pathName = pathName.TrimEnd('\\');
                    pathName = pathName.TrimEnd('/');
                    pathName += "\\";
                    var subPathName = pathName + Path.GetFileNameWithoutExtension(item.FileName);
                    subPathName += "\\";

                    // A free subfolder name is found by numbering: if "report\" exists,
                    // "report1\", "report2\" and so on are tried in turn.
                    if (Path.Exists(subPathName))
                    {
                        int sub_index = 1;
                        while (Path.Exists(subPathName))
                        {
                            subPathName = pathName + Path.GetFileNameWithoutExtension(item.FileName) + sub_index.ToString() + "\\";
                            ++sub_index;
                        }
                    }

                    if (isBySpot)
                    {
                        // Counts the leading spots below the file's page count; with spots 3, 7
                        // and 12 and a 10-page file, count is 2, and the whole array is passed
                        // with that count.
                        int count = 0;
                        for (int i = 0; i < spotsArray.Length; ++i)
                        {
                            if (spotsArray[i] >= item.PageCount)
                            {
                                break;
                            }
                            count++;
                        }
                        // A file with no usable spot is skipped and gets no folder.
                        if (count == 0)
                        {
                            continue;
                        }
                        Directory.CreateDirectory(subPathName);
                        okfinalPathName = subPathName;
                        int error_page = 0;
                        int ret = PdfiumExtendLib.pdf_split(item.FileName, null, 0, uint.MaxValue, spotsArray, (uint)(count), subPathName, ref error_page);
                        // A failure code ends the run, with the file's name in the message.
                        if (ret != 0)
                        {
                            throw new IOException(item.FileName + "\n" + LocalizationManager.GetString("Common_OperationFailed"));
                        }
                    }
                    else
                    {
                        // A file no longer than the piece size is skipped: with SplitByPage 5, a
                        // 5-page file is left alone and a 6-page file is split.
                        if (SplitByPage >= item.PageCount)
                        {
                            continue;
                        }
                        Directory.CreateDirectory(subPathName);
                        okfinalPathName = subPathName;
                        int error_page = 0;
                        int ret = PdfiumExtendLib.pdf_split_fix(item.FileName, null, 0, uint.MaxValue, (uint)SplitByPage, subPathName, ref error_page);
                        if (ret != 0)
                        {
                            throw new IOException(item.FileName + "\n" + LocalizationManager.GetString("Common_OperationFailed"));
                        }
                    }
                }
            };

            // The dialog is modal, and afterwards a non-empty Message is taken as failure.
            w.ShowDialog();

            if (w.Message != "")
            {
                // Failures are still counted, but without the split mode, and no success dialog
                // follows.
                if (System.Windows.Application.Current is App app)
                {
                    app.do_stat("PDFSplit", items.Count.ToString());
                }
                UiHelpers.ShowErrorWithDetail(this, w.Message);
                return;
            }
            if (System.Windows.Application.Current is App app2)
            {
                app2.do_stat("PDFSplit", items.Count.ToString() +
                        " IsBySpot: " + isBySpot.ToString());
            }
            // The success dialog receives an Explorer argument that selects the last output
            // folder.
            string argument = "/select, \"" + okfinalPathName + "\"";
            SuccessInfo successInfo = new SuccessInfo(argument);
            successInfo.ShowDialog();
        }

        public int SplitByPage { get; set; }
        /// <summary>
        /// Starts as null, and DoConvert returns early while it is null or empty.
        /// </summary>
        public string SplitByPageSpots { get; set; }

        /// <summary>
        /// Switching modes enables only the matching box and moves the validation error template to
        /// it, so the disabled box shows no error adornment; the template is captured from
        /// PageCountBox the first time spot mode is chosen.
        /// </summary>
        void SplitTypeSelected(object sender, RoutedEventArgs e)
        {
            var rb = sender as RadioButton;
            if (rb == null)
            {
                return;
            }
            if (rb == ByPageButton)
            {
                Validation.SetErrorTemplate(PageCountBox, oldControlTemplate);
                PageCountBox.IsEnabled = true;

                Validation.SetErrorTemplate(PageSpotsBox, null);
                PageSpotsBox.IsEnabled = false;
            }
            else if (rb == BySpotButton)
            {
                if(oldControlTemplate == null)
                {
                    oldControlTemplate = Validation.GetErrorTemplate(PageCountBox);
                }

                Validation.SetErrorTemplate(PageCountBox, null);
                PageCountBox.IsEnabled = false;

                Validation.SetErrorTemplate(PageSpotsBox, oldControlTemplate);
                PageSpotsBox.IsEnabled = true;
            }
            // The unnamed change makes isEnableConvertNow re-evaluate for the new mode.
            OnPropertyChanged();
        }

        void SplitPageCountChanged(object sender, TextChangedEventArgs e)
        {
            // Each edit re-evaluates the enable state, since the box's validation may have
            // changed.
            OnPropertyChanged();
        }

        void SplitPageSpotsChanged(object sender, TextChangedEventArgs e)
        {
            OnPropertyChanged();
        }

        void OpenSite(object sender, RequestNavigateEventArgs e)
        {
            // UseShellExecute hands the link's address to the system's default handler.
            ProcessStartInfo psi = new ProcessStartInfo(e.Uri.AbsoluteUri);
            psi.UseShellExecute = true;
            Process.Start(psi);
        }

        public static string spopts_pattern = @"^([\t\s]*\d+[\t\s]*)+$";
        private ControlTemplate? oldControlTemplate;
    }
}
