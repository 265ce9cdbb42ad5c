/*
 * Collects image files into a list, shows each file's page count and the page where it starts in a
 * running count, and converts every file to its own PDF in a chosen output folder. Files arrive
 * through an open-file dialog, a folder dialog or FileListInputHelper, which hands them to
 * AddShellFiles. Page counts come from PdfiumExtendLib.get_file_page_count, and PageIndex values
 * are kept so each item starts where the one before it ends. isEnableConvertNow gates conversion
 * on a rooted OutputFolder and a non-empty list, and handlers raise PropertyChanged so bindings
 * re-read it. A separate dialog asks for an insertion page number, checked by a rule whose page
 * limit is static.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;

namespace QuaroTro
{
    /// <summary>
    /// One row of the list. PageIndex is the 1-based page where this file starts when page counts
    /// are added up in list order. A PageCount of zero or less marks a file that could not be read,
    /// and it is shown with a red background.
    /// </summary>
    public class FileItem
    {
        public required string FileName { get; set; }
        public int PageCount { get; set; }
        public int PageIndex { get; set; }
        public DateTime UpdateDateTime { get; set; }
        public int FileState { get; set; }
        public required Brush BackgroundColor { get; set; }
    }
    // 自定义ListViewItem实现    
    class MouseUpListViewItem : ListViewItem
    {
        // Shared by all rows: the row pressed sets it, and the rows the drag enters read it.
        private static bool is_ctrl_pressed;
        /// <summary>
        /// Runs the base class's button-down handling when the button is released, so the base
        /// selection logic fires on release and not on press.
        /// </summary>
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
        }
        /// <summary>
        /// Does not call the base, so pressing alone leaves the selection unchanged. It only
        /// records whether Ctrl was held, for the drag handling in OnMouseMove.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                is_ctrl_pressed = true;
            }
            else
            {
                is_ctrl_pressed = false;
            }
        }
        // WPF会在左键按下事件触发前触发MouseMove事件，这会中断用户的拖放操作。
        // 因此需要在此处手动控制ListBox的多选处理。
        protected override void OnMouseMove(MouseEventArgs e)
        {
            // 检查鼠标左键是否处于按下状态，并且当前ListBoxItem还未被选中
            if (e.LeftButton == MouseButtonState.Pressed && !IsSelected)
            {
                // 检查Ctrl键是否被用于多选
                if (!is_ctrl_pressed)
                {
                    // 单选状态下，清除列表中所有已选择的项
                    ListBox? bx = ItemsControl.ItemsControlFromItemContainer(this) as ListBox;
                    if (bx != null)
                    {
                        bx.SelectedItems.Clear();
                    }
                }
                // 将ListBoxItem置为选中状态
                IsSelected = true;
            }
            // 执行基类的MouseMove事件处理
            base.OnMouseMove(e);
        }

    }
    /// <summary>
    /// Returns the custom row container, so every row of this list gets the release-time selection
    /// and drag-to-select behaviour.
    /// </summary>
    public class MouseUpListView : ListView
    {
        protected override DependencyObject GetContainerForItemOverride()
        {
            return new MouseUpListViewItem();
        }

    }
    public partial class ImagesToPdfs : System.Windows.Controls.UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// A plain List raises no change events, so every edit is followed by
        /// FileList.Items.Refresh() to redraw the rows.
        /// </summary>
        private List<FileItem> items;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// With no name the argument is null, which WPF treats as all properties changed, so
        /// bindings such as isEnableConvertNow are re-read.
        /// </summary>
        protected void OnPropertyChanged(string? name=null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        /// <summary>
        /// InitializeComponent must run first, because FileList exists only after it.
        /// </summary>
        public ImagesToPdfs()
        {
            InitializeComponent();
            items = new List<FileItem>();
            FileList.ItemsSource = items;
            // Dropped or shell-supplied images reach AddShellFiles through this helper, limited to
            // image input.
            FileListInputHelper.Attach(
                FileList,
                this,
                FileListInputKind.ImagesOnly,
                AddShellFiles);

            // Set before DataContext so bindings start from an empty string. isEnableConvertNow
            // then reports false, because GetFullPath throws on "".
            OutputFolder = "";
            DataContext = this;
        }

        /// <summary>
        /// Walks up the visual tree, starting with current itself, and returns the first element of
        /// type T, or null when the root is passed without a match.
        /// </summary>
        private static T? FindAnchestor<T>(DependencyObject? current)
        where T : DependencyObject
        {
            if (current == null)
                return null;
            do
            {
                if (current is T t)
                {
                    return t;
                }
                current = VisualTreeHelper.GetParent(current);
            }
            while (current != null);
            return null;
        }

        /// <summary>
        /// The clicked element is usually a child inside a row, so the handler climbs to its
        /// ListViewItem and maps that container back to its FileItem. The path is quoted so that
        /// spaces survive as a single explorer argument.
        /// </summary>
        private void OpenFile(object sender,RoutedEventArgs e)
        {
            // 忽略了file不存在的情形
            ListViewItem? aListViewItem= FindAnchestor<ListViewItem>((DependencyObject)e.OriginalSource);
            if (aListViewItem == null) return;
            FileItem? aFileItem= (FileItem?)FileList.ItemContainerGenerator.ItemFromContainer(aListViewItem);
            if (aFileItem == null) return;
            Process.Start("explorer.exe", "\"" + aFileItem.FileName + "\"");
        }
        private void FileLocation(object sender, RoutedEventArgs e)
        {
            ListViewItem? aListViewItem = FindAnchestor<ListViewItem>((DependencyObject)e.OriginalSource);
            if (aListViewItem == null) return;
            FileItem? aFileItem = (FileItem?)FileList.ItemContainerGenerator.ItemFromContainer(aListViewItem);
            if (aFileItem == null) return;

            // The /select, switch opens the containing folder with the file highlighted.
            string argument = "/select, \"" + aFileItem.FileName + "\"";
            Process.Start("explorer.exe", argument);
        }
        private void DeleteFile(object sender, RoutedEventArgs e)
        {
            ListViewItem? aListViewItem = FindAnchestor<ListViewItem>((DependencyObject)e.OriginalSource);
            if (aListViewItem == null) return;
            FileItem? aFileItem = (FileItem?)FileList.ItemContainerGenerator.ItemFromContainer(aListViewItem);
            if (aFileItem == null) return;

            // After removal the start pages are recomputed from 1. For example, counts 3, 2 and 4
            // give indices 1, 4 and 6, and deleting the first leaves 1 and 3. Math.Max keeps
            // unreadable files, with a count of zero or less, from moving later indices backwards.
            items.Remove(aFileItem);
            int page_index = 1;
            foreach (FileItem aitem in items)
            {
                aitem.PageIndex=page_index;
                page_index += Math.Max(aitem.PageCount, 0);
            }

            FileList.Items.Refresh();
            OnPropertyChanged();
        }
        private void ChooseOutPutFolder(object sender, RoutedEventArgs e)
        {
            // Only one folder can be chosen. OutputFolder has no change notification of its own,
            // so the handler raises it after setting the value.
            Microsoft.Win32.OpenFolderDialog aOpenFolderDialog = new Microsoft.Win32.OpenFolderDialog() { AddToRecent = false,Multiselect=false};

            if (aOpenFolderDialog.ShowDialog() == true)
            {
                OutputFolder = aOpenFolderDialog.FolderName;
                OnPropertyChanged();
            }

        }
        private void AddFiles(object sender, RoutedEventArgs e)
        {
            // FilterIndex is 1-based, so 3 selects the third filter in
            // FileDialogFilters.ImagesOnly.
            Microsoft.Win32.OpenFileDialog aOpenFileDialog = new Microsoft.Win32.OpenFileDialog()
            {
                Filter = FileDialogFilters.ImagesOnly,
                FilterIndex = 3,
                Multiselect = true,
            };
            if (aOpenFileDialog.ShowDialog() == true)
            {
                string[] input_file_list = aOpenFileDialog.FileNames;
                // New files continue the numbering after the existing items. With existing counts
                // of 2 and 3, the first new file starts at page 6.
                int page_index = 1;
                foreach (FileItem aitem in items)
                {
                    page_index += Math.Max(aitem.PageCount, 0);
                }
                foreach (string fileName in input_file_list)
                {
                    // A count of zero or less does not reject the file. It is still added, with a
                    // red background, and it adds no pages to the running index.
                    int page_count = PdfiumExtendLib.get_file_page_count(fileName, "");
                    FileItem aItem = new FileItem() 
                    {
                        FileName = fileName,
                        BackgroundColor = page_count <= 0 ? new SolidColorBrush(Colors.Red) : new SolidColorBrush(Colors.White),
                        PageCount = page_count,
                        PageIndex = page_index
                    };
                    page_index+= Math.Max(page_count, 0);
                    aItem.UpdateDateTime = File.GetLastWriteTime(fileName);
                    items.Add(aItem);
                }
            }
            // Runs even when the dialog was cancelled, and only isEnableConvertNow is notified
            // here.
            FileList.Items.Refresh();
            OnPropertyChanged("isEnableConvertNow");

        }
        /// <summary>
        /// Only files directly in each folder are scanned, because GetFiles is not recursive. Names
        /// ending in .pdf are skipped whatever their case, and files with no readable pages are
        /// left out entirely rather than shown in red.
        /// </summary>
        private void AddFolder(object sender, RoutedEventArgs e)
        {//文件夹中的文件只找出满足条件的加入进来  满足真文件是图片格式(不是pdf格式),并且格式可以被pdfium库解析
            Microsoft.Win32.OpenFolderDialog aOpenFolderDialog = new Microsoft.Win32.OpenFolderDialog() { AddToRecent = false,Multiselect=true };
            if (aOpenFolderDialog.ShowDialog() == true)
            {
                int page_index = 1;
                foreach (FileItem aitem in items)
                {
                    page_index += Math.Max(aitem.PageCount, 0);
                }
                string[] selectedFolders = aOpenFolderDialog.FolderNames;
                foreach (string folder in selectedFolders)
                {
                    string[] files = Directory.GetFiles(folder);
                    foreach (string fileName in files)
                    {
                        if (!fileName.EndsWith(".pdf",StringComparison.OrdinalIgnoreCase))
                        {
                            int page_count = PdfiumExtendLib.get_file_page_count(fileName, null);
                            if (page_count > 0)
                            {
                                FileItem aItem = new FileItem()
                                {
                                    FileName = fileName,
                                    BackgroundColor = page_count == 0 ? new SolidColorBrush(Colors.Red) : new SolidColorBrush(Colors.White),
                                    PageCount = page_count,
                                    PageIndex = page_index
                                };
                                page_index += page_count;
                                aItem.UpdateDateTime = File.GetLastWriteTime(fileName);
                                items.Add(aItem);
                            }
                        }
                    }
                }
                FileList.Items.Refresh();
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// AppendItems calls the factory for each file with the page index it assigns, and the
        /// factory copies the count and timestamp the helper already read.
        /// </summary>
        private void AddShellFiles(IReadOnlyList<FileListInputFile> files)
        {
            FileListInputHelper.AppendItems(
                items,
                files,
                (file, pageIndex) => new FileItem()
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
        private void FolderChanged(object sender, TextChangedEventArgs e)
        {
            OnPropertyChanged("isEnableConvertNow");
        }
        /// <summary>
        /// CreateDirectory also creates any missing parent folders, so a nested output path works.
        /// </summary>
        void CheckExistOrCreate(string OutputFolder)
        {
            if (!Directory.Exists(OutputFolder)) { Directory.CreateDirectory(OutputFolder); }
        }

        /// <summary>
        /// GetFullPath throws on empty or malformed paths, and IsPathRooted rejects relative ones.
        /// For example, "" and "out" give false, while "D:\out" with at least one item gives true.
        /// The folder does not have to exist, because DoConvert creates it.
        /// </summary>
        public bool isEnableConvertNow
        {
            get
            {
                try
                {
                    _ = Path.GetFullPath(OutputFolder);
                    if (!Path.IsPathRooted(OutputFolder)) return false;
                }
                catch
                {
                    return false;
                }
                if (items.Count > 0)
                {
                    return true;
                }
                return false;
            }
        }
        /// <summary>
        /// Bound to the folder text box. Edits there reach FolderChanged, which refreshes
        /// isEnableConvertNow.
        /// </summary>
        public string OutputFolder { get; set; }
        private void ClearFiles(object sender, RoutedEventArgs e)
        {
            items.Clear();
            FileList.Items.Refresh();
            OnPropertyChanged();

        }
        /// <summary>
        /// Builds two arrays in list order, source paths and target PDF paths, then runs the native
        /// conversion inside a waiting dialog. src_file_list[i] is converted to obj_file_list[i].
        /// </summary>
        private void DoConvert(object sender, RoutedEventArgs e)
        {
            CheckExistOrCreate(OutputFolder);
            if (items.Count > 0)
            {
                string[] src_file_list = new string[items.Count];
                string[] obj_file_list = new string[items.Count];
                int index = 0;
                foreach (FileItem item in items)
                {
                    src_file_list[index] = item.FileName;
                    string targetfile = OutputFolder;
                    // Trailing separators are trimmed so that "D:\out\" and "D:\out" both give
                    // exactly one backslash before the file name.
                    targetfile = targetfile.TrimEnd('\\');
                    targetfile = targetfile.TrimEnd('/');
                    targetfile += "\\";
                    targetfile += Path.GetFileNameWithoutExtension(item.FileName);
                    targetfile += ".pdf";
                    int find_index = 1;
                    // A name is taken if it is already on disk or was given to an earlier item in
                    // this batch, whatever its letter case. Only slots 0..index-1 are searched,
                    // since later slots are still null.
                    while (Path.Exists(targetfile) || obj_file_list.Take(index).Contains(targetfile, StringComparer.OrdinalIgnoreCase))
                    {
                        string was_file = Path.GetFileNameWithoutExtension(item.FileName);
                        was_file += find_index.ToString();
                        // A counter is added to the base name, starting at 1. For example, if
                        // a.pdf exists, a.png becomes a1.pdf, and a later a.jpg in the same batch
                        // skips a.pdf and a1.pdf and becomes a2.pdf.
                        targetfile = Path.GetDirectoryName(targetfile) + "\\" + was_file + ".pdf";
                        find_index++;
                    }
                    obj_file_list[index] = targetfile;
                    index++;
                }

                // The action throws when images_to_pdfs returns non-zero. After the modal dialog
                // returns, a non-empty Message is handled as a failure.
                Waiting aWaiting = UiHelpers.CreateWaitingDialog();
                aWaiting.theAction = () =>
                {
                    int error = 0;
                    if (PdfiumExtendLib.images_to_pdfs(src_file_list, (uint)items.Count, obj_file_list, 1, 0, true, ref error) != 0)
                    {
                        throw new IOException(LocalizationManager.GetString("Common_OperationFailed"));
                    }
                };
                aWaiting.ShowDialog();
                if (aWaiting.Message != "")
                {
                    // 图片转换的时候出错，需要给用户解释出错的原因.一般可能是图片文件本身破损   
                    if (Application.Current is App aApp)
                    {
                        aApp.do_stat("ImagesToPdfs", aWaiting.Message);
                    }
                    UiHelpers.ShowErrorWithDetail(this,aWaiting.Message);
                    return;
                }
                else
                {
                    if (Application.Current is App aApp)
                    {
                        aApp.do_stat("ImagesToPdfs", items.Count.ToString());
                    }

                    // Passed to the success dialog so it can open explorer with the last generated
                    // PDF selected.
                    string argument = "/select, \"" + obj_file_list[items.Count - 1] + "\"";
                    var aSuccessInfo = new SuccessInfo(argument);
                    aSuccessInfo.ShowDialog();
                }
            }
        }
        private void OpenSite(object sender, RequestNavigateEventArgs e)
        {
            // UseShellExecute is needed for a URL to open in the default browser, because .NET
            // Core defaults it to false.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });

        }

    }

    public partial class InputInsertPageDialog : Window, INotifyPropertyChanged
    {

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        /// <summary>
        /// The default is to insert after the last page: PageIndex equals page_count and IsAfter is
        /// true. PageIndexRule.PageCount is static, so this dialog sets the limit that every
        /// instance of the rule checks.
        /// </summary>
        public InputInsertPageDialog(string fileName,int page_count)
        {
            InitializeComponent();
            PageIndex = page_count;
            PageIndexBox.Text = PageIndex.ToString();
            Loaded += InputInsertPageDialog_Loaded;
            PageCount = page_count;
            PageIndexRule.PageCount=page_count;
            IsAfter = true;

            DataContext = this;

        }

        /// <summary>
        /// Deferred to Input priority so that activation and focus happen after loading finishes
        /// and are not overridden. Cancel gets focus when OK starts disabled by a validation error.
        /// </summary>
        private void InputInsertPageDialog_Loaded(object sender, RoutedEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                Activate();
                FocusButton(OkButton.IsEnabled ? OkButton : CancelButton);
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>
        /// Escape cancels. Enter cancels when Cancel has focus, otherwise it confirms only if OK is
        /// enabled. Tab is always handled here, so focus moves only between the two buttons: from
        /// the text box, Tab goes to OK and Shift+Tab goes to Cancel.
        /// </summary>
        private void InputInsertPageDialog_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                e.Handled = true;
                InsertCancel(CancelButton, new RoutedEventArgs());
                return;
            }

            if (e.Key == System.Windows.Input.Key.Enter)
            {
                e.Handled = true;
                if (System.Windows.Input.Keyboard.FocusedElement == CancelButton)
                {
                    InsertCancel(CancelButton, new RoutedEventArgs());
                }
                else if (OkButton.IsEnabled)
                {
                    InsertOk(OkButton, new RoutedEventArgs());
                }
                return;
            }

            if (e.Key == System.Windows.Input.Key.Tab)
            {
                e.Handled = true;
                bool isShiftPressed = (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift) == System.Windows.Input.ModifierKeys.Shift;
                if (System.Windows.Input.Keyboard.FocusedElement == OkButton)
                {
                    FocusButton(CancelButton);
                }
                else if (System.Windows.Input.Keyboard.FocusedElement == CancelButton)
                {
                    FocusButton(OkButton.IsEnabled ? OkButton : CancelButton);
                }
                else
                {
                    FocusButton(isShiftPressed ? CancelButton : OkButton);
                }
            }
        }

        /// <summary>
        /// Sets both WPF focus and keyboard focus, so that the Enter and Tab checks against
        /// Keyboard.FocusedElement see the button.
        /// </summary>
        private static void FocusButton(Button button)
        {
            button.Focus();
            System.Windows.Input.Keyboard.Focus(button);
        }
        public int PageIndex { get; set; }
        public bool IsAfter { get; set; }

        public int PageCount { get; private set; }

        private void InsertOk(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the window and makes ShowDialog return this value.
            DialogResult = true;
        }
        private void InsertCancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// Depth-first walk of the visual tree that stops at the first element carrying a
        /// validation error. A null parent counts as valid.
        /// </summary>
        public static bool IsValid(DependencyObject parent)
        {
            if (parent == null) return true;

            if (Validation.GetHasError(parent))
            {
                return false;
            }
            // Validate all the bindings on the children
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (!IsValid(child)) { return false; }
            }
            return true;
        }

        /// <summary>
        /// Re-evaluated when PageIndexChanged raises a null-named PropertyChanged after each text
        /// edit.
        /// </summary>
        public bool isOkEnable => IsValid(this);

        private void PageIndexChanged(object sender, TextChangedEventArgs e)
        {
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Accepts only whole numbers from 1 to PageCount. With PageCount 5, "5" passes, while "0",
    /// "6", "" and "abc" fail. Overflowing input such as "99999999999" is also caught and fails.
    /// int.Parse uses the current culture, not cultureInfo.
    /// </summary>
    public class PageIndexRule : ValidationRule
    {
        public static int PageCount { get; set; }
        public override ValidationResult Validate(object? value, System.Globalization.CultureInfo cultureInfo)
        {
            if (value is not string str || string.IsNullOrEmpty(str))
            {
                return new ValidationResult(false, LocalizationManager.GetString("Common_InvalidInput"));
            }

            try
            {
                int number = int.Parse(str);
                if (number <= 0)
                {
                    return new ValidationResult(false, LocalizationManager.GetString("Common_InvalidInput"));
                }

                if (number > PageCount)
                {
                    return new ValidationResult(false, LocalizationManager.GetString("Common_InvalidInput"));
                }

                return ValidationResult.ValidResult;
            }
            catch (Exception)
            {
                return new ValidationResult(false, LocalizationManager.GetString("Common_InvalidInput"));
            }
        }

    }


}
