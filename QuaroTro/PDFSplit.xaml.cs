/*
 * Splits each listed PDF into several PDFs, either at page numbers the user types or every N
 * pages, writing the pieces into one new sub-folder per source file under the chosen output
 * folder. Files come in through the add-file and add-folder dialogs or Shell drops, and each
 * becomes a FileItem whose PageIndex is the running first-page number across the list. The files
 * sit in a plain List, so every change is followed by FileList.Items.Refresh() and a change
 * notification, which makes the bindings re-read isEnableConvertNow. DoConvert checks the split
 * options, runs the native split calls inside a waiting dialog, then shows either the error or a
 * success dialog.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Controls.Primitives;
using System.Diagnostics;
using System.ComponentModel;
using Microsoft.Win32;  // for openfiledialog
using System.Text.RegularExpressions;

namespace QuaroTro
{
    /// <summary>
    /// PDFSplit.xaml 的交互逻辑
    /// </summary>
    public partial class PDFSplit : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Accepts one or more runs of digits with optional tabs or spaces around each, for example
        /// "3 10 20". Group 1 captures each number once, and DoConvert parses those captures.
        /// </summary>
        public static string spopts_pattern = @"^([\t\s]*\d+[\t\s]*)+$";

        /// <summary>
        /// Backs FileList. A List raises no change events, so the UI only shows additions and
        /// removals after FileList.Items.Refresh().
        /// </summary>
        List<FileItem> items;

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string name = null)
        {
            // A null name is the WPF signal that every property changed, so the many calls with no
            // argument make bindings re-read isEnableConvertNow and all other bound properties.
            PropertyChanged?.Invoke(this, new(name));
        }

        public PDFSplit()
        {
            InitializeComponent();
            // The list must exist before the Shell-drop helper is attached and any file can be
            // appended.
            items = new();
            FileList.ItemsSource = items;


            // 设定可以处理 Shell 拖放添加
            FileListInputHelper.Attach(FileList, this, FileListInputKind.PdfOnly, this.AddShellFiles);


            // These are plain auto-properties with no notification, so they are set before
            // DataContext is assigned and the bindings read them.
            this.OutputFolder = "";       // 设定默认的输出文件夹为空
            this.SplitByPage = 1;        // 设定 默认每 1 页分割

            // 设置数据资源句柄 ...
            this.DataContext = this;
        }

        #region 一些跟 层次树有关的便利操作

        // 注意 current 要来自 当前可见的树
        private static T FindAnchestor<T>(DependencyObject current) where T : DependencyObject
        {
            // The walk starts at current itself, so a ListViewItem passed in is returned as is;
            // null is returned when no ancestor of type T exists.
            if (current == null)
            {
                return null;
            }
            do
            {
                // 检查：如果下一代是 T 对象，返回结果
                if (current is T)
                {
                    return (T)current;
                }
                // 不是 T 对象，继续寻找上一代
                current = VisualTreeHelper.GetParent(current);
            } while (current != null);

            return null;
        }
        #region methods for button topmost
        /// <summary>
        /// The row button that raised the event is mapped back to its FileItem by walking up to the
        /// ListViewItem container and asking the generator for the item. The quoted path is then
        /// handed to explorer.exe.
        /// </summary>
        private void OpenFile(object sender, RoutedEventArgs e)
        {
            var listViewItem = FindAnchestor<ListViewItem>((DependencyObject)e.OriginalSource);
            if (listViewItem == null) return;
            var fi = (FileItem)FileList.ItemContainerGenerator.ItemFromContainer(listViewItem);
            if (fi == null) return;
            Process.Start("explorer.exe", "\"" + fi.FileName + "\"");
        }
        /// <summary>
        /// The "/select," switch makes Explorer open the containing folder with this file
        /// highlighted.
        /// </summary>
        private void FileLocation(object sender, RoutedEventArgs e)
        {
            var listViewItem = FindAnchestor<ListViewItem>((DependencyObject)e.OriginalSource);
            if (listViewItem == null) return;
            var fi = (FileItem)FileList.ItemContainerGenerator.ItemFromContainer(listViewItem);
            if (fi == null) return;

            var str = "/select, \"" + fi.FileName + "\"";
            Process.Start("explorer.exe", str);
        }
        /// <summary>
        /// After the row is removed, PageIndex is renumbered for the whole list as a running total.
        /// For example, files of 3, -1 (unreadable) and 5 pages get indexes 1, 4 and 4, because
        /// Math.Max clamps the negative count to 0.
        /// </summary>
        private void DeleteFile(object sender, RoutedEventArgs e)
        {
            var listViewItem = FindAnchestor<ListViewItem>((DependencyObject)e.OriginalSource);
            if (listViewItem == null) return;
            var fi = (FileItem)FileList.ItemContainerGenerator.ItemFromContainer(listViewItem);
            if (fi == null) return;

            items.Remove(fi);
            int n = 1;
            foreach (var item in this.items)
            {
                item.PageIndex = n;
                n += Math.Max(item.PageCount, 0);
            }
            // The List does not notify, so the view is refreshed by hand and every binding is told
            // to re-read.
            FileList.Items.Refresh();
            OnPropertyChanged();
        }
        #endregion

        #endregion

        #region 自定义的一些便利操作的方法

        /// <summary>
        /// The chosen folder is stored without a notification from the property, so
        /// OnPropertyChanged() is raised here to refresh the textbox and the convert button.
        /// </summary>
        private void ChooseOutPutFolder(object sender, RoutedEventArgs e)
        {
            // Microsoft 的方法，更加符合 Windows 的调用准则
            var dialog = new OpenFolderDialog();
            dialog.AddToRecent = false;
            dialog.Multiselect = false;
            if (dialog.ShowDialog() == true)
            {
                this.OutputFolder = dialog.FolderName;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// New files are numbered after the pages already listed, and a file whose page count is 0
        /// or negative is still added, with a red background. Cancelling the dialog still refreshes
        /// the list and the button state.
        /// </summary>
        private void AddFiles(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog();
            dialog.DefaultExt = ".pdf";
            dialog.Filter = FileDialogFilters.PdfOnly;
            dialog.Multiselect = true;
            if (dialog.ShowDialog() == true)
            {
                // 先统计已存在的文件一共有多少页面
                var filenames = dialog.FileNames;
                // Running first-page number: with two listed files of 4 and 6 pages, the first new
                // file starts at 11.
                int index = 1;
                foreach (var item in this.items)
                {
                    index += Math.Max(item.PageCount, 0);
                }
                // 开始处理每一个添加进来的文件
                foreach (var filename in filenames)
                {
                    // The native call is given an empty password here, while AddFolder passes
                    // null.
                    int page_count = PdfiumExtendLib.get_file_page_count(filename, "");
                    var item = new FileItem()
                    {
                        FileName = filename,
                        BackgroundColor = (page_count <= 0) ? new SolidColorBrush(Colors.Red)
                                                : new SolidColorBrush(Colors.White),
                        PageCount = page_count,
                        PageIndex = index
                    };
                    // Unreadable files add no pages, so the next file keeps the same starting
                    // index.
                    index += Math.Max(page_count, 0);

                    item.UpdateDateTime = File.GetLastWriteTime(filename);
                    this.items.Add(item);
                }
            }

            FileList.Items.Refresh();
            OnPropertyChanged("isEnableConvertNow");
        }

        /// <summary>
        /// Unlike AddFiles, files whose page count is not above zero are silently skipped here, so
        /// every file added from a folder has a white background.
        /// </summary>
        private void AddFolder(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog();
            dialog.AddToRecent = false;
            dialog.Multiselect = true;
            if (dialog.ShowDialog() != true) return;

            // 先统计已存在的文件一共有多少页面
            int index = 1;
            foreach (var item in this.items)
            {
                index += Math.Max(item.PageCount, 0);
            }

            // 再统计文件夹中一共有多少个文件
            var folders = dialog.FolderNames;
            foreach (var folder in folders)
            {
                // Directory.GetFiles without a search option lists only the top level, so PDFs in
                // sub-folders are not picked up.
                var files = Directory.GetFiles(folder);
                foreach (var file in files)
                {
                    // The extension check ignores case, so ".PDF" matches as well.
                    if (file.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                    {
                        int page_count = PdfiumExtendLib.get_file_page_count(file, null);

                        if (page_count > 0)
                        {
                            var item = new FileItem()
                            {
                                FileName = file,
                                BackgroundColor = (page_count == 0) ? new SolidColorBrush(Colors.Red)
                                            : new SolidColorBrush(Colors.White),
                                PageCount = page_count,
                                PageIndex = index
                            };

                            index += page_count;
                            item.UpdateDateTime = File.GetLastWriteTime(file);
                            this.items.Add(item);
                        }
                    }
                }
            }

            FileList.Items.Refresh();
            OnPropertyChanged();
        }
        /// <summary>
        /// Callback for Shell drops attached in the constructor. The helper appends through this
        /// factory and passes each new item's page index, so red marking follows the same rule as
        /// AddFiles.
        /// </summary>
        private void AddShellFiles(IReadOnlyList<FileListInputFile> files)
        {
            FileListInputHelper.AppendItems(this.items, files,
                (item, pageIndex) => new FileItem()
                {
                    FileName = item.FileName,
                    BackgroundColor = (item.PageCount <= 0) ? new SolidColorBrush(Colors.Red)
                        : new SolidColorBrush(Colors.White),
                    PageCount = item.PageCount,
                    PageIndex = pageIndex,
                    UpdateDateTime = item.UpdateDateTime
                });

            FileList.Items.Refresh();
            OnPropertyChanged();
        }

        /// <summary>
        /// The output path text decides whether the convert button is enabled, so each edit
        /// re-evaluates it.
        /// </summary>
        private void FolderChanged(object sender, TextChangedEventArgs e)
        {
            OnPropertyChanged("isEnableConvertNow");
        }

        /// <summary>
        /// CreateDirectory also creates any missing parent folders.
        /// </summary>
        private void CheckExistOrCreate(string OutputFolder)
        {
            if (!Directory.Exists(OutputFolder))
            {
                Directory.CreateDirectory(OutputFolder);
            }
        }
        #endregion

        #region UI event methods
        /// <summary>
        /// True only when the output folder is a valid, rooted path, at least one file is listed,
        /// and whichever split box is enabled has no validation error. A disabled box is ignored,
        /// so an invalid value left in the inactive mode does not block conversion.
        /// </summary>
        public bool isEnableConvertNow
        {
            get
            {
                // 注意：如果输出目录非法，转换按钮就不可点击
                try
                {
                    // Used only for its exception: a path that cannot be parsed throws, and the
                    // catch turns that into false. A relative path parses but is then rejected by
                    // the rooted check.
                    Path.GetFullPath(this.OutputFolder);
                    if (!Path.IsPathRooted(this.OutputFolder))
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
                    if (PDFSplit.IsValid(this.PageCountBox) ||
                            (PageCountBox.IsEnabled == false))
                    {
                        if (PDFSplit.IsValid(this.PageSpotsBox) ||
                            (PageSpotsBox.IsEnabled == false))
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Bound to the folder textbox, and read by isEnableConvertNow and DoConvert.
        /// </summary>
        public string OutputFolder { get; set; }

        /// <summary>
        /// Only the in-memory list is cleared; no files on disk are touched.
        /// </summary>
        private void ClearFiles(object sender, RoutedEventArgs e)
        {
            this.items.Clear();
            FileList.Items.Refresh();
            OnPropertyChanged();
        }
        /// <summary>
        /// Recursively walks the visual tree below parent, so any descendant with a validation
        /// error, such as the inner parts of a templated TextBox, makes the whole control invalid.
        /// A null parent counts as valid.
        /// </summary>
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
            for (int i = 0; i <= VisualTreeHelper.GetChildrenCount(parent) - 1; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (!IsValid(child))
                {
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Runs in three stages: the spot list is parsed on the UI thread, the splitting runs in
        /// the waiting dialog's action, and the result is reported afterwards. Any parsing problem
        /// returns silently, because the validation frame on the textbox already flags bad input.
        /// </summary>
        private void DoConvert(object sender, RoutedEventArgs e)
        {
            // 检查输出目录是否存在，不存在则具创建
            CheckExistOrCreate(this.OutputFolder);

            // 点击 开始 转换之后，首先需要检查文件列表，设置项等，是否都是合法的
            if (this.items.Count <= 0) return;      //如果文件列表为空，返回

            // Left null in fixed-size mode; in spot mode every path that leaves it null returns
            // before the waiting dialog is created.
            UInt32[]? spotsArray = null;            // C 库要求是 UInt32 数组类型

            // 解析 SplitByPageSpots 
            bool isBySpot = PageSpotsBox.IsEnabled;
            // The enabled state of the spots box is the only record of which split mode the radio
            // buttons chose.
            if (isBySpot)
            {
                if (string.IsNullOrEmpty(this.SplitByPageSpots))
                {
                    return;
                }
                // Numbers must be positive and strictly increasing. "3 10 20" gives [3, 10, 20],
                // while "0", "5 5" and "10 3" all return. int.TryParse accepts the spaces captured
                // around each number.
                Match m = Regex.Match(this.SplitByPageSpots, PDFSplit.spopts_pattern);
                if (!m.Success)
                {
                    return;
                }
                if (m.Groups.Count < 2)
                {
                    return;
                }
                Group valueGroup = m.Groups[1];
                if (valueGroup != null)
                {
                    // One array slot is allocated per captured number, and each is filled in
                    // order.
                    spotsArray = new UInt32[valueGroup.Captures.Count];
                    int index = 0;
                    int lastIndex = 0;
                    foreach (Capture capture in valueGroup.Captures)
                    {
                        string page_num = capture.Value;
                        if (string.IsNullOrEmpty(page_num))
                        {
                            return;
                        }
                        // A number too large for an int also fails here and stops the conversion.
                        if (!int.TryParse(page_num, out var page))
                        {
                            return;
                        }
                        if (page <= lastIndex)
                        {
                            return;
                        }
                        lastIndex = page;
                        spotsArray[index] = (UInt32)page;
                        ++index;
                    }
                }
                else
                {
                    return;
                }
            }

            // 切换到 等待 界面
            var dlgWaiting = UiHelpers.CreateWaitingDialog();
            // Captured and changed by the action, so after ShowDialog it holds the last folder
            // actually created. If no file was split, it stays as the output folder.
            string okfinalPathName = OutputFolder;
            dlgWaiting.theAction = () =>
            {
                foreach (var item in items)
                {
                    // The output folder is normalised to end in one backslash. Each source file
                    // gets its own sub-folder named after its file name without the extension.
                    string folderName = OutputFolder;
                    folderName = folderName.TrimEnd('\\');
                    folderName = folderName.TrimEnd('/');
                    folderName += "\\";
                    string filename = folderName + Path.GetFileNameWithoutExtension(item.FileName);
                    filename += "\\";

                    // 同一个文件被反复拆分
                    int hencount = 1;
                    // A name already in use gets a counter: if "C:\out\report\" exists,
                    // "C:\out\report1\" is tried, then "report2", and so on, so earlier split
                    // results are never reused.
                    while (Path.Exists(filename))
                    {
                        filename = folderName + Path.GetFileNameWithoutExtension(item.FileName)
                            + hencount.ToString() + "\\";
                        ++hencount;
                    }

                    // Only the leading spots below the file's page count are passed. With spots
                    // [3, 10, 20] and a 12-page file, the count is 2, so [3, 10] is used. If the
                    // first spot is already at or beyond the page count, the file is skipped and
                    // no folder is created.
                    if (isBySpot)
                    {
                        // 按页码格式拆分
                        int nAnyOverSpotNum = 0; ;
                        for (; nAnyOverSpotNum < spotsArray.Length; ++nAnyOverSpotNum)
                        {
                            if (spotsArray[nAnyOverSpotNum] >= item.PageCount)
                            {
                                break;
                            }
                        }
                        if (nAnyOverSpotNum > 0)
                        {
                            Directory.CreateDirectory(filename);
                            okfinalPathName = filename;
                            int u_split_count = 0;
                            int ret = PdfiumExtendLib.pdf_split(item.FileName, null,
                            0, uint.MaxValue, spotsArray, (uint)nAnyOverSpotNum, filename, ref u_split_count);
                            // A failure code ends the run, with the file's name in the message.
                            if (ret != 0)
                            {
                                throw new IOException(item.FileName + "\n" + LocalizationManager.GetString("Common_OperationFailed"));
                            }
                        }
                    }
                    else
                    {
                        // A file with no more pages than the piece size is skipped: with
                        // SplitByPage 5, a 12-page file is split, but a 5-page file is not.
                        if (SplitByPage < item.PageCount)
                        {
                            // 按每多少页切割
                            Directory.CreateDirectory(filename);
                            okfinalPathName = filename;
                            int u_split_count = 0;
                            // The page range 0 to uint.MaxValue is passed as given, together with
                            // the piece size and the target folder.
                            int ret = PdfiumExtendLib.pdf_split_fix(item.FileName, null,
                                0, uint.MaxValue, (uint)SplitByPage, filename, ref u_split_count);
                            if (ret != 0)
                            {
                                throw new IOException(item.FileName + "\n" + LocalizationManager.GetString("Common_OperationFailed"));
                            }
                        }
                    }
                }
            };
            dlgWaiting.ShowDialog();

            // A non-empty Message from the waiting dialog is treated as failure. Usage statistics
            // are recorded on both paths, and only the success path includes the split mode.
            if (dlgWaiting.Message != "")
            {
                // 出现错误
                var gd = App.Current as App;
                if (gd != null)
                {
                    gd.do_stat("PDFSplit", this.items.Count.ToString());
                }
                UiHelpers.ShowErrorWithDetail(this, dlgWaiting.Message);
                return;
            }
            else
            {
                var gd = App.Current as App;
                if (gd != null)
                {
                    gd.do_stat("PDFSplit", this.items.Count.ToString() + " IsBySpot: " + isBySpot.ToString());
                }
                // The success dialog receives the same Explorer "/select," argument form that
                // FileLocation uses, pointing at the last created folder.
                var str = "/select, \"" + okfinalPathName + "\"";

                var dlg = new SuccessInfo(str);
                dlg.ShowDialog();
            }
        }
        #endregion

        #region 拆分 PDF 文件的方式等信息
        /// <summary>
        /// Bound to the page-count box; the constructor sets 1 as the starting value.
        /// </summary>
        public int SplitByPage { get; set; }
        public string SplitByPageSpots { get; set; }

        /// <summary>
        /// Holds the error template PageCountBox had the first time the spot mode was chosen, so
        /// that the red frame can be moved between the two boxes.
        /// </summary>
        private ControlTemplate oldControlTemplate;
        /// <summary>
        /// Only the enabled box gets an error template; the disabled one gets null, so an inactive
        /// box shows no red frame. The notification at the end re-checks the convert button for the
        /// new mode.
        /// </summary>
        private void SplitTypeSelected(object sender, RoutedEventArgs e)
        {
            var my_radio_button = sender as RadioButton;
            if (my_radio_button == null) return;

            if (my_radio_button == ByPageButton)
            {
                Validation.SetErrorTemplate(PageCountBox, this.oldControlTemplate);
                PageCountBox.IsEnabled = true;

                Validation.SetErrorTemplate(PageSpotsBox, null);
                PageSpotsBox.IsEnabled = false;
            }
            else if (my_radio_button == BySpotButton)
            {
                // 即将关闭那个红框框的时候，先保存下来原先的 errorTemplate
                if (this.oldControlTemplate == null)
                {
                    // 一种非常微妙的 Hack 手法
                    this.oldControlTemplate = Validation.GetErrorTemplate(PageCountBox);
                }

                // Removing the template hides the frame while the box is disabled, and
                // isEnableConvertNow ignores that box's errors.
                Validation.SetErrorTemplate(PageCountBox, null);
                this.PageCountBox.IsEnabled = false;

                Validation.SetErrorTemplate(PageSpotsBox, this.oldControlTemplate);
                PageSpotsBox.IsEnabled = true;
            }
            OnPropertyChanged();
        }

        /// <summary>
        /// Both text boxes re-raise change notifications so the convert button follows their
        /// validation state as the user types.
        /// </summary>
        private void SplitPageCountChanged(object sender, TextChangedEventArgs e)
        {
            OnPropertyChanged();
        }

        private void SplitPageSpotsChanged(object sender, TextChangedEventArgs e)
        {
            OnPropertyChanged();
        }
        #endregion

        private void OpenSite(object sender, RequestNavigateEventArgs e)
        {
            // UseShellExecute must be true so the URL opens in the default browser instead of
            // being started as an executable.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }
    }
}
