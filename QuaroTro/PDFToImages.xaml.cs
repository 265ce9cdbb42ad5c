/*
 * Lets the user build a list of PDF files, pick an output folder, an image format and a quality,
 * and export each file's chosen page range to images through PdfiumExtendLib. Files come in
 * through an open-file dialog, a folder dialog, or the shell input path wired up by
 * FileListInputHelper. Each file becomes a PdfFileItem whose PageIndex is a running first-page
 * offset across the list, and that offset is rebuilt when an item is deleted. The list is a plain
 * List bound as ItemsSource, so every change is followed by Items.Refresh and a PropertyChanged
 * notice, which makes isEnableConvertNow be read again. DoConvert runs the export inside a waiting
 * dialog, then shows either the error or a success window that points at the last output.
 */
using QuaroTro;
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

namespace QuaroTro
{
    /// <summary>
    /// Interaction logic for PDFToImages.xaml
    /// </summary>
    public partial class PDFToImages : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Called with no name, this raises the event with a null property name, which WPF treats
        /// as "all properties changed", so every binding on this control is re-evaluated,
        /// isEnableConvertNow included.
        /// </summary>
        protected void OnPropertyChanged(string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public PDFToImages()
        {
            InitializeComponent();
            items = new List<PdfFileItem>();
            // items is a plain List that raises no collection notices, so every method that
            // changes it calls FileList.Items.Refresh afterwards.
            FileList.ItemsSource = items;
            // Hands the list and AddShellFiles to FileListInputHelper, restricted to PDF input, so
            // files arriving from the shell are appended with the same page-index bookkeeping as
            // files from the dialogs.
            FileListInputHelper.Attach(
                FileList,
                this,
                FileListInputKind.PdfOnly,
                AddShellFiles);

            OutputFolder = "";
            // The defaults are JPEG (1) and high quality (2), the same values FormatSelected and
            // QualitySelected fall back to when a tag is unknown.
            SelectedImageFormat = 1;
            SelectedImageQuality = 2;
            DataContext = this;
        }

        /// <summary>
        /// The list order is both the conversion order and the order in which PageIndex is
        /// accumulated.
        /// </summary>
        private List<PdfFileItem> items;

        /// <summary>
        /// Walks up the visual tree from the element that raised an event and returns the first
        /// element of type T, possibly the start element itself, or null when it passes the root
        /// without a match.
        /// </summary>
        private static T? FindAnchestor<T>(DependencyObject? current) where T : DependencyObject
        {
            if (current == null) return null;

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
            // OriginalSource is the element actually clicked inside the row, so walking up from it
            // finds the row's ListViewItem, which ItemFromContainer then maps back to its data
            // item; a click outside any row returns early.
            var item = FindAnchestor<ListViewItem>((DependencyObject)e.OriginalSource);
            if (item == null) return;

            var theItemInfo = (FileItem?)FileList.ItemContainerGenerator.ItemFromContainer(item);
            if (theItemInfo == null) return;

            // Passing the quoted path to explorer.exe opens the file with its associated
            // application; the quotes keep a path that contains spaces as one argument.
            Process.Start("explorer.exe", "\"" + theItemInfo.FileName + "\"");
        }

        private void FileLocation(object sender, RoutedEventArgs e)
        {
            var item = FindAnchestor<ListViewItem>((DependencyObject)e.OriginalSource);
            if (item == null) return;

            var theItemInfo = (FileItem?)FileList.ItemContainerGenerator.ItemFromContainer(item);
            if (theItemInfo == null) return;

            // The /select switch makes Explorer open the containing folder with this file
            // highlighted.
            var Argument = "/select, \"" + theItemInfo.FileName + "\"";
            Process.Start("explorer.exe", Argument);
        }

        private void DeleteFile(object sender, RoutedEventArgs e)
        {
            var item = FindAnchestor<ListViewItem>((DependencyObject)e.OriginalSource);
            if (item == null) return;

            var theItemInfo = (PdfFileItem?)FileList.ItemContainerGenerator.ItemFromContainer(item);
            if (theItemInfo == null) return;

            // After the removal, PageIndex is rebuilt from 1, so each item's index is one plus the
            // pages of all items before it, and a negative page count from a failed read adds
            // nothing. Example: items of 3, -1 and 5 pages get PageIndex 1, 4 and 4.
            items.Remove(theItemInfo);
            int pageindex = 1;
            foreach (var fileItem in items)
            {
                fileItem.PageIndex = pageindex;
                pageindex += Math.Max(fileItem.PageCount, 0);
            }
            FileList.Items.Refresh();
            OnPropertyChanged();

        }

        private void ChooseOutPutFolder(object sender, RoutedEventArgs e)
        {
            OpenFolderDialog dialog = new OpenFolderDialog();
            dialog.AddToRecent = false;
            // With Multiselect off, FolderName holds the single chosen folder; a cancelled dialog
            // leaves OutputFolder unchanged.
            dialog.Multiselect = false;

            if (dialog.ShowDialog() == true)
            {
                OutputFolder = dialog.FolderName;
                OnPropertyChanged();
            }
        }

        private void AddFiles(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();

            dialog.DefaultExt = ".pdf"; // Default file extension
            dialog.Filter = FileDialogFilters.PdfOnly; // Filter files by extension
            dialog.Multiselect = true;

            // Show open file dialog box
            bool? result = dialog.ShowDialog();

            // Process open file dialog box results
            if (result == true)
            {
                string[] theFilenames = dialog.FileNames;
                // New items continue the numbering after the pages already in the list, so with
                // existing items of 3 and 5 pages the first added file gets PageIndex 9.
                int pageindex = 1;
                foreach (var theItem in items)
                {
                    pageindex += Math.Max(theItem.PageCount, 0);
                }

                foreach (var file in theFilenames)
                {
                    // Counts pages with an empty password. A count of zero or less marks the row
                    // red, keeps it in the list, and adds nothing to the running index.
                    int pagecount = PdfiumExtendLib.get_file_page_count(file, "");
                    PdfFileItem item = new PdfFileItem()
                    {
                        FileName = file,
                        BackgroundColor = pagecount > 0 ? new SolidColorBrush(System.Windows.Media.Colors.White) : new SolidColorBrush(System.Windows.Media.Colors.Red),
                        PageCount = pagecount,
                        PageIndex = pageindex,
                        EndPage = pagecount,
                        StartPage = 1
                    };
                    pageindex += Math.Max(pagecount, 0);
                    item.UpdateDateTime = File.GetLastWriteTime(file);
                    items.Add(item);
                }
            }
            FileList.Items.Refresh();
            // Only isEnableConvertNow is re-read here, because adding files can make conversion
            // possible.
            OnPropertyChanged(nameof(isEnableConvertNow));
        }

        private void AddFolder(object sender, RoutedEventArgs e)
        {

            OpenFolderDialog dialog = new OpenFolderDialog();
            dialog.AddToRecent = false;
            // With Multiselect on, FolderNames can hold several folders, and each one is scanned
            // in turn.
            dialog.Multiselect = true;

            if (dialog.ShowDialog() == true)
            {

                int pageindex = 1;
                foreach (var theItem in items)
                {
                    pageindex += Math.Max(theItem.PageCount, 0);
                }

                var thefolders = dialog.FolderNames;

                foreach (var folder in thefolders)
                {
                    // Only the folder's top level is read, because Directory.GetFiles without a
                    // search option does not descend into subfolders; files are matched by a
                    // case-insensitive .pdf ending.
                    var thefiles = Directory.GetFiles(folder);

                    foreach (var file in thefiles)
                    {
                        if (file.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                        {
                            // The password argument here is null. A file whose page count is not
                            // positive is skipped instead of listed, so pagecount can be added
                            // below without Math.Max.
                            int pagecount = PdfiumExtendLib.get_file_page_count(file, null);
                            if(pagecount > 0 )
                            {
                                PdfFileItem item = new PdfFileItem()
                                {
                                    FileName = file,
                                    BackgroundColor = pagecount == 0 ? new SolidColorBrush(System.Windows.Media.Colors.Red) : new SolidColorBrush(System.Windows.Media.Colors.White),
                                    PageCount = pagecount,
                                    PageIndex = pageindex,
                                    EndPage = pagecount,
                                    StartPage = 1
                                };
                                pageindex += pagecount;
                                item.UpdateDateTime = File.GetLastWriteTime(file);
                                items.Add(item);

                            }

                        }
                    }

                }
                FileList.Items.Refresh();
                OnPropertyChanged();

            }

        }

        /// <summary>
        /// Receives files whose page count and write time were already read; the factory gets each
        /// new item's page index from AppendItems and builds the row with the same colour rule as
        /// AddFiles.
        /// </summary>
        private void AddShellFiles(System.Collections.Generic.IReadOnlyList<FileListInputFile> files)
        {
            FileListInputHelper.AppendItems(
                items,
                files,
                (file, pageIndex) => new PdfFileItem()
                {
                    FileName = file.FileName,
                    BackgroundColor = file.PageCount > 0
                        ? new SolidColorBrush(System.Windows.Media.Colors.White)
                        : new SolidColorBrush(System.Windows.Media.Colors.Red),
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
            // Re-reads isEnableConvertNow on each text change this handler is attached to.
            OnPropertyChanged(nameof(isEnableConvertNow));
        }

        private void CheckExistOrCreate(string OutputFolder)
        {
            // Creates the folder, along with any missing parent folders, only when it does not
            // exist yet.
            if (!Directory.Exists(OutputFolder))
            {
                Directory.CreateDirectory(OutputFolder);
            }
        }

        /// <summary>
        /// True only when OutputFolder is an absolute path, the list holds at least one item, and
        /// no element in this control's visual tree has a validation error. Path.GetFullPath throws
        /// on an empty or malformed path, and the catch turns that into false, so the empty startup
        /// value disables conversion; a relative path such as "out" parses but fails IsPathRooted.
        /// </summary>
        public bool isEnableConvertNow
        {
            get
            {

                try
                {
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
                // IsValid walks the whole visual tree, so any control in an error state, such as a
                // page box whose rule failed, blocks conversion.
                if (items.Count > 0 && IsValid(this))
                    return true;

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
        /// A depth-first walk that returns false at the first element with Validation.HasError set,
        /// and true for null or for a tree with no errors.
        /// </summary>
        public static bool IsValid(DependencyObject parent)
        {
            if (parent is null)
                return true;
            if (Validation.GetHasError(parent))
                return false;
            var childCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (!IsValid(child))
                    return false;
            }
            return true;
        }

        static bool IsValidOld(DependencyObject obj)
        {
            // The same check over the logical tree instead of the visual tree, visiting only the
            // children that are DependencyObjects.
            return !Validation.GetHasError(obj) &&
                LogicalTreeHelper.GetChildren(obj)
                .OfType<DependencyObject>()
                .All(IsValidOld);
        }


        private void DoConvert(object sender, RoutedEventArgs e)
        {
            // The output folder is created before the empty-list check, so it exists even when
            // there is nothing to convert.
            CheckExistOrCreate(OutputFolder);
            if (items.Count <= 0) return;

            // The waiting dialog runs theAction while it is shown; afterwards the code below
            // treats a non-empty Message as a failure.
            var window = UiHelpers.CreateWaitingDialog();


            // Declared outside the action so that the last item's output path is still available
            // after the loop for the success window.
            string? finalPathName = null;

            window.theAction = () =>
            {
                foreach (var item in items)
                {

                    var destFolder = OutputFolder;
                    // Makes the folder end in exactly one backslash: "C:\out\" and "C:\out" both
                    // become "C:\out\".
                    destFolder = destFolder.TrimEnd('\\');
                    destFolder = destFolder.TrimEnd('/');
                    destFolder = destFolder + @"\";


                    // Formats other than TIFF write into a folder named after the PDF, marked by
                    // the trailing backslash; TIFF writes one .tif file with that name.
                    finalPathName = destFolder + System.IO.Path.GetFileNameWithoutExtension(item.FileName);
                    if (SelectedImageFormat == 4) // TIFF format
                    {
                        finalPathName += ".tif";
                    }
                    else
                    {
                        finalPathName += @"\";
                    }
                    int index = 1;
                    // Path.Exists matches both files and folders, so a name already taken gets a
                    // counter before the extension or slash: if "report\" exists, "report1\" is
                    // tried, then "report2\".
                    while (Path.Exists(finalPathName))
                    {
                        if (SelectedImageFormat == 4) // TIFF format
                        {
                            finalPathName = destFolder + System.IO.Path.GetFileNameWithoutExtension(item.FileName) + index.ToString() + ".tif";
                        }
                        else
                        {
                            finalPathName = destFolder + System.IO.Path.GetFileNameWithoutExtension(item.FileName) + index.ToString() + @"\";
                        }
                        index++;
                    }

                    if (SelectedImageFormat != 4) // TIFF is a single file, no folder needed
                    {
                        System.IO.Directory.CreateDirectory(finalPathName);
                    }
                    int number_of_files = 0;

                    // The range is clamped to 1..PageCount, and a range left empty by clamping,
                    // such as a failed file with PageCount -1, is skipped without error. Example:
                    // StartPage 2 and EndPage 9 on a 5-page file give pages 2 to 5, passed as
                    // zero-based start 1 and count 4.
                    var displayStart = item.StartPage;
                    var displayEnd = item.EndPage;
                    if (displayStart < 1) displayStart = 1;
                    if (displayEnd > item.PageCount) displayEnd = item.PageCount;
                    if (displayEnd >= displayStart)
                    {
                        var convert_result = PdfiumExtendLib.pdf_to_image(item.FileName, null, (uint)(displayStart - 1), (uint)(displayEnd + 1 - displayStart), finalPathName, (uint)SelectedImageQuality, (uint)SelectedImageFormat, ref number_of_files);
                        // A failure code ends the run, with the file's name in the message.
                        if (convert_result != 0)
                        {
                            throw new IOException(item.FileName + "\n" + LocalizationManager.GetString("Common_OperationFailed"));
                        }
                    }
                }
                return;
            };

            // Maps the format code to an extension only for the statistics text; an unknown code
            // reads as .jpg.
            string ImageFormatToStr(int format)
            {
                switch (format)
                {
                    case 0: return ".png";
                    case 1: return ".jpg";
                    case 2: return ".bmp";
                    case 3: return ".gif";
                    case 4: return ".tif";
                    default: return ".jpg";
                }
            }
            window.ShowDialog();
            // A non-empty Message is treated as failure: it is sent to do_stat and then shown to
            // the user with details.
            if (window.Message != "")
            {
                var app = Application.Current as App;
                if (app != null) app.do_stat("PDFToImages", window.Message);
                UiHelpers.ShowErrorWithDetail(this, window.Message);
            }
            else
            {
                {
                    var app = Application.Current as App;
                    if (app != null) app.do_stat("PDFToImages", items.Count.ToString() + " ImageFormate: " + ImageFormatToStr(SelectedImageFormat));
                }
                // The success window gets an Explorer /select argument for the last item's output,
                // so the folder or .tif of the final file is the one highlighted.
                var Argument = "/select, \"" + finalPathName + "\"";
                var successWindow = new SuccessInfo(Argument);
                successWindow.ShowDialog();
            }
        }

        private void PageInputChanged(object sender, TextChangedEventArgs e)
        {
            OnPropertyChanged();
        }

        /// <summary>
        /// 图片格式：0=PNG, 1=JPEG, 2=BMP, 3=GIF, 4=TIFF
        /// </summary>
        public int SelectedImageFormat { get; set; }

        /// <summary>
        /// 图片质量：0=低, 1=中, 2=高
        /// </summary>
        public int SelectedImageQuality { get; set; }

        /// <summary>
        /// Maps the radio button's Tag to the format code documented below, and an unrecognised tag
        /// falls back to JPEG. No change notice is raised, because DoConvert reads the value when
        /// it runs.
        /// </summary>
        private void FormatSelected(object sender, RoutedEventArgs e)
        {
            var radioButton = sender as System.Windows.Controls.RadioButton;
            if (radioButton == null) return;

            var format = radioButton.Tag as string;
            if (format == "jpg")
                SelectedImageFormat = 1;
            else if (format == "png")
                SelectedImageFormat = 0;
            else if (format == "bmp")
                SelectedImageFormat = 2;
            else if (format == "gif")
                SelectedImageFormat = 3;
            else if (format == "tif")
                SelectedImageFormat = 4;
            else
                SelectedImageFormat = 1;
        }

        /// <summary>
        /// Uses the same kind of mapping for quality, with an unknown tag falling back to high (2).
        /// </summary>
        private void QualitySelected(object sender, RoutedEventArgs e)
        {
            var radioButton = sender as System.Windows.Controls.RadioButton;
            if (radioButton == null) return;

            var quality = radioButton.Tag as string;
            if (quality == "high")
                SelectedImageQuality = 2;
            else if (quality == "medium")
                SelectedImageQuality = 1;
            else if (quality == "low")
                SelectedImageQuality = 0;
            else
                SelectedImageQuality = 2;
        }

        private void OpenSite(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // UseShellExecute makes the shell open the link's URI with its default handler instead
            // of treating it as a program path.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }
    }

    /// <summary>
    /// An ICommand that parses its string parameter as an integer and writes it to the owner's
    /// format when changeType is 0, or to the owner's quality otherwise. It is always executable
    /// and ties CanExecuteChanged to CommandManager.RequerySuggested.
    /// </summary>
    class FormatorQualityChangeCommand : System.Windows.Input.ICommand
    {
        PDFToImages owner;
        int changeType;
        public FormatorQualityChangeCommand(PDFToImages theOwner, int type)
        {
            owner = theOwner;
            changeType = type;
        }
        public bool CanExecute(object? parameter)
        {
            return true;
        }
        public event EventHandler? CanExecuteChanged
        {
            add { System.Windows.Input.CommandManager.RequerySuggested += value; }
            remove { System.Windows.Input.CommandManager.RequerySuggested -= value; }
        }

        public void Execute(object? parameter)
        {
            // A parameter that is not a string is ignored; a string that is not an integer makes
            // int.Parse throw, and any parsed number is stored without a range check.
            string? pa = parameter as string;
            if (pa == null) return;

            int change = int.Parse(pa);

            if (changeType == 0)
            {
                owner.SelectedImageFormat = change;
            }
            else
            {
                owner.SelectedImageQuality = change;

            }
        }
    }

    /// <summary>
    /// A list row for one PDF that adds the chosen StartPage and EndPage to FileItem. The add
    /// methods set these to 1 and PageCount when they create the item, and DoConvert clamps them
    /// before use.
    /// </summary>
    class PdfFileItem : FileItem, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged(string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public PdfFileItem()
        {
            PageCount = 0;
        }

        int startPage;
        int endPage;

        public int StartPage { get { return startPage; } set { startPage = value; } }
        public int EndPage { get { return endPage; } set { endPage = value; } }


    }

    /// <summary>
    ///     Validierung des Inputs für verschiedene PDF operationen
    /// </summary>
    public class PageRule : ValidationRule
    {
        /// <summary>
        /// Accepts any non-empty string that int.Parse reads as an integer, zero and negative
        /// values included. Empty text fails directly, and a non-integer, a null or a non-string
        /// value throws inside the try, where the catch turns it into the localized invalid-input
        /// result.
        /// </summary>
        public override ValidationResult Validate(object value,
            System.Globalization.CultureInfo cultureInfo)
        {
            int page_index = 0;
            try
            {
                if (((string)value).Length > 0)
                    page_index = int.Parse((string)value);
                else
                    return new ValidationResult(false, LocalizationManager.GetString("Common_InvalidInput"));
            }
            catch (Exception)
            {
                return new ValidationResult(false, LocalizationManager.GetString("Common_InvalidInput"));
            }
            return ValidationResult.ValidResult;
        }
    }
}
