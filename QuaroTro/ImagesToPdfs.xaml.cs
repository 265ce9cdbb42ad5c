/*
 * Lets the user gather image files into a list, shows each file's page count and the page where it
 * starts in the combined order, and converts every listed file to its own PDF in a chosen output
 * folder. Files arrive from a file dialog, a folder dialog or the shell input helper, and each
 * path keeps the running PageIndex numbering in step. The list is a plain List bound as
 * ItemsSource, so every change is followed by FileList.Items.Refresh() and a PropertyChanged event
 * that re-reads isEnableConvertNow. DoConvert picks unique target names, runs the native
 * conversion inside a waiting dialog, then reports either the error or success. The custom
 * ListView rows change selection so that it happens on button release and can be extended by
 * dragging.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using System.ComponentModel;
using Microsoft.Win32;


namespace QuaroTro
{
	/// <summary>
	/// One row of the list; a PageCount of zero or less is shown with a red background. PageIndex
	/// is the 1-based first page of this file when the counts of all earlier rows are added up.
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

    /// <summary>
    /// The press handler never calls the base handler, so the default ListViewItem selection on
    /// press is skipped and the release runs it instead; moving with the button held selects the
    /// rows passed over.
    /// </summary>
    internal class MouseUpListViewItem : ListViewItem
    {
        // Shared by all rows: the row pressed sets it, and the rows the drag enters read it.
        private static bool is_ctrl_pressed = false;
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            // Runs the base press logic on release, which is where the row actually gets selected.
            base.OnMouseLeftButtonDown(e);
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // Records only whether Ctrl was held at the press; the base press handling is left to
            // the release.
            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                is_ctrl_pressed = true;
            }
            else
            {
                is_ctrl_pressed = false;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // Only an unselected row entered with the left button still down reacts; without Ctrl
            // the old selection is dropped first, so a plain drag leaves a single row selected,
            // while a Ctrl drag adds each row it passes.
            if (e.LeftButton == MouseButtonState.Pressed && !IsSelected)
            {
                if (!is_ctrl_pressed)
                {
                    if (ItemsControl.ItemsControlFromItemContainer(this) is ListBox owner)
                        owner.SelectedItems.Clear();
                }
                IsSelected = true;
            }
            base.OnMouseMove(e);
        }
    }

    public class MouseUpListView : ListView
    {
        /// <summary>
        /// Makes the list build MouseUpListViewItem rows so the selection behaviour above applies.
        /// </summary>
        protected override DependencyObject GetContainerForItemOverride()
        {
            return new MouseUpListViewItem();
        }
    }
    /// <summary>
    /// ImagesToPdfs.xaml 的交互逻辑
    /// </summary>
    public partial class ImagesToPdfs : System.Windows.Controls.UserControl, INotifyPropertyChanged
	{
        /// <summary>
        /// Source of the list view; because a List raises no change events, code that changes it
        /// must call FileList.Items.Refresh() itself.
        /// </summary>
        List<FileItem> items;
		public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// A null name tells WPF bindings that every property changed, which is how most handlers
        /// here re-read isEnableConvertNow.
        /// </summary>
        protected void OnPropertyChanged(string? name = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		}
		public ImagesToPdfs()
		{
			InitializeComponent();
            items = new List<FileItem>();
            FileList.ItemsSource = items;
            // Files given by the shell input helper reach the list through AddShellFiles.
            FileListInputHelper.Attach(FileList, this, FileListInputKind.ImagesOnly, AddShellFiles);
			
			// Starts empty, and an empty path is not rooted, so isEnableConvertNow is false until
			// a folder is set.
			OutputFolder = "";
			DataContext = this;
		}

		/// <summary>
		/// Walks up the visual tree from the clicked element until it meets a T, so a click on text
		/// inside a row finds that row's ListViewItem; null if no ancestor matches.
		/// </summary>
		private static T? FindAnchestor<T>(DependencyObject? current) where T : DependencyObject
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
        private void OpenFile(object sender, RoutedEventArgs e)
        {
            ListViewItem? listViewItem = FindAnchestor<ListViewItem>((DependencyObject)e.OriginalSource);
            if (listViewItem == null)
            { 
                return; 
            }
            if (FileList.ItemContainerGenerator.ItemFromContainer(listViewItem) is FileItem fileItem)
            {
                // The path is quoted so spaces survive; Explorer opens the file with its default
                // program.
                System.Diagnostics.Process.Start("explorer.exe", "\"" + fileItem.FileName + "\"");
            }
        }

        private void FileLocation(object sender, RoutedEventArgs e)
        {
            ListViewItem? listViewItem = FindAnchestor<ListViewItem>((DependencyObject)e.OriginalSource);
            if (listViewItem == null)
            {
                return;
            }
            if (FileList.ItemContainerGenerator.ItemFromContainer(listViewItem) is FileItem fileItem)
            {
                // The /select switch opens the containing folder with the file highlighted.
                string argument = "/select, \"" + fileItem.FileName + "\"";
                System.Diagnostics.Process.Start("explorer.exe", argument);
            }
        }

        private void DeleteFile(object sender, RoutedEventArgs e)
        {
            ListViewItem? listViewItem = FindAnchestor<ListViewItem>((DependencyObject)e.OriginalSource);
            if (listViewItem == null)
            {
                return;
            }
            if (FileList.ItemContainerGenerator.ItemFromContainer(listViewItem) is FileItem fileItem)
            {
                items.Remove(fileItem);
                // Renumbers every remaining row from page 1, with counts below zero adding
                // nothing; counts 3, -1, 2 give PageIndex 1, 4, 4.
                int pageIndex = 1;
                foreach (FileItem item in items)
                {
                    item.PageIndex = pageIndex;
                    pageIndex += Math.Max(item.PageCount, 0);
                }
                FileList.Items.Refresh();
                OnPropertyChanged(null);
            }
        }
        private void ChooseOutPutFolder(object sender, RoutedEventArgs e)
        {
            OpenFolderDialog openFolderDialog = new OpenFolderDialog
            {
                AddToRecent = false,
                Multiselect = false
            };
            if (openFolderDialog.ShowDialog() == true)
            {
                OutputFolder = openFolderDialog.FolderName;
                OnPropertyChanged(null);
            }
        }
        private void AddFiles(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = FileDialogFilters.ImagesOnly;
            // Multiple files can be picked; the refresh below runs even when the dialog is
            // cancelled.
            openFileDialog.FilterIndex = 3;
            openFileDialog.Multiselect = true;
            if (openFileDialog.ShowDialog() == true)
            {
                string[] fileNames = openFileDialog.FileNames;
                int pageIndex = 1;
                // The first new file starts after all pages already listed, counting failed counts
                // as zero.
                foreach (FileItem item in items)
                {
                    pageIndex += Math.Max(item.PageCount, 0);
                }
                foreach (string fileName in fileNames)
                {
                    int pageCount = PdfiumExtendLib.get_file_page_count(fileName, "");
                    FileItem fileItem = new FileItem
                    {
                        FileName = fileName,
                        BackgroundColor = ((pageCount <= 0) ? new SolidColorBrush(Colors.Red) : new SolidColorBrush(Colors.White)),
                        PageCount = pageCount,
                        PageIndex = pageIndex
                    };
                    pageIndex += Math.Max(pageCount, 0);
                    fileItem.UpdateDateTime = File.GetLastWriteTime(fileName);
                    items.Add(fileItem);
                }
            }
            FileList.Items.Refresh();
            OnPropertyChanged("isEnableConvertNow");
        }
        private void AddFolder(object sender, RoutedEventArgs e)
        {
            OpenFolderDialog openFolderDialog = new OpenFolderDialog
            {
                AddToRecent = false,
                Multiselect = true
            };
            if (openFolderDialog.ShowDialog() == true)
            {
                int pageIndex = 1;
                foreach (FileItem item in items)
                {
                    pageIndex += Math.Max(item.PageCount, 0);
                }
                string[] folderNames = openFolderDialog.FolderNames;
                foreach (string path in folderNames)
                {
                    string[] files = Directory.GetFiles(path);
                    foreach (string fileName in files)
                    {
                        // PDFs in the folder are skipped, and files whose count is not positive
                        // are left out entirely, so only readable images are added, in the order
                        // Directory.GetFiles returns them.
                        if (!fileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                        {
                            int pageCount = PdfiumExtendLib.get_file_page_count(fileName, null);
                            if(pageCount > 0)
                            {
                                FileItem fileItem = new FileItem
                                {
                                    FileName = fileName,
                                    BackgroundColor = ((pageCount == 0) ? new SolidColorBrush(Colors.Red) : new SolidColorBrush(Colors.White)),
                                    PageCount = pageCount,
                                    PageIndex = pageIndex
                                };
                                pageIndex += pageCount;
                                fileItem.UpdateDateTime = File.GetLastWriteTime(fileName);
                                items.Add(fileItem);
                            }
                        }
                    }
                }
                FileList.Items.Refresh();
                OnPropertyChanged(null);
            }
        }

        private void AddShellFiles(IReadOnlyList<FileListInputFile> files)
        {
            // The helper supplies each new file's start page; this lambda only turns the file data
            // into a row, red when the count is zero or less.
            FileListInputHelper.AppendItems(items, files, static (file, pageIndex) => new FileItem
            {
                FileName = file.FileName,
                BackgroundColor =
                    file.PageCount <= 0
                        ? new SolidColorBrush(Colors.Red)
                        : new SolidColorBrush(Colors.White),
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
        private void CheckExistOrCreate(string OutputFolder)
        {
            if (!Directory.Exists(OutputFolder))
            {
                Directory.CreateDirectory(OutputFolder);
            }
        }
        public bool isEnableConvertNow
        {
            get
            {
                // Ready only when OutputFolder is a full, rooted path that GetFullPath accepts and
                // at least one file is listed; any exception from the path check counts as not
                // ready.
                try
                {
                    Path.GetFullPath(OutputFolder);
                    if (!(Path.IsPathRooted(OutputFolder)))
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
            OnPropertyChanged(null);
        }
        private void DoConvert(object sender, RoutedEventArgs e)
        {
            // The output folder is created before the empty-list check, so it exists even when
            // nothing is converted.
            CheckExistOrCreate(OutputFolder);
            if (items.Count <= 0)
            {
                return;
            }
            string[] srcFileList = new string[items.Count];
            string[] objFileList = new string[items.Count];
            int index = 0;
            foreach (FileItem srcFile in items)
            {
                srcFileList[index] = srcFile.FileName;
                string folderName = OutputFolder;
                // Strips trailing separators of either kind and adds one backslash; "C:\out\" and
                // "C:\out" both give "C:\out\photo.pdf" for "photo.jpg".
                folderName = folderName.TrimEnd('\\');
                folderName = folderName.TrimEnd('/');
                folderName += "\\";
                string targetFile = folderName + Path.GetFileNameWithoutExtension(srcFile.FileName);
                targetFile += ".pdf";
                // Existing files are never overwritten. If "photo.pdf" exists, "photo1.pdf" is
                // tried, then "photo2.pdf", and so on. A name given to an earlier file of this batch
                // counts as taken too, whatever its letter case, so "a.jpg" and "A.png" don't both
                // become "a.pdf".
                int suffix = 1;
                // The suffix restarts at 1 for each source file and keeps the source name, not the
                // last tried name, as base, so "photo1", "photo2" never become "photo12".
                while (Path.Exists(targetFile) || objFileList.Take(index).Contains(targetFile, StringComparer.OrdinalIgnoreCase))
                {

                    string numberedName = Path.GetFileNameWithoutExtension(srcFile.FileName);
                    numberedName += suffix.ToString();
                    targetFile = Path.GetDirectoryName(targetFile) + "\\" + numberedName + ".pdf";
                    suffix++;
                }
                objFileList[index] = targetFile;
                index++;
            }
            // The action runs while the waiting dialog is shown; a non-empty Message afterwards
            // marks the run as failed.
            Waiting waiting = UiHelpers.CreateWaitingDialog();
            waiting.theAction = delegate
            {
                int error = 0;
                // All source and target paths go in one call, paired by position.
                int ret = PdfiumExtendLib.images_to_pdfs(srcFileList, (uint)items.Count, objFileList, 1u, 0,
                    true, ref error);
                // A failure code becomes the dialog's Message through the exception.
                if (ret != 0)
                {
                    throw new IOException(LocalizationManager.GetString("Common_OperationFailed"));
                }
            };
            waiting.ShowDialog();
            if (waiting.Message != "")
            {
                (Application.Current as App)?.do_stat("ImagesToPdfs", waiting.Message);
                UiHelpers.ShowErrorWithDetail(this, waiting.Message);
                return;
            }
            (Application.Current as App)?.do_stat("ImagesToPdfs", items.Count.ToString());
            string argument = "/select, \"" + objFileList[items.Count - 1] + "\"";
            SuccessInfo successInfo = new SuccessInfo(argument);
            successInfo.ShowDialog();
        }

        private void OpenSite(object sender, RequestNavigateEventArgs e)
        {
            // Shell execute hands the link to the system's default handler.
            var psi = new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true };
            Process.Start(psi);
        }
    }
}
