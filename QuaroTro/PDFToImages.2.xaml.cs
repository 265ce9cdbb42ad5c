/*
 * Collects PDF files into a list, then renders a page range of each one to image files through
 * PdfiumExtendLib. Files arrive from an open-file dialog, a folder dialog or FileListInputHelper;
 * each PdfFileItem gets a running PageIndex, which is recomputed whenever the list changes. The
 * control is its own DataContext, and most changes raise PropertyChanged with no name, so WPF
 * re-reads every binding, including isEnableConvertNow. DoConvert runs the rendering inside a
 * Waiting dialog, reads any failure from its Message, and on success opens SuccessInfo on the last
 * output path.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

using Microsoft.Win32;
using System.Data;





using System.Windows.Controls.Primitives;
using System.Xml.Linq;

namespace QuaroTro
{
    /// <summary>
    /// PDFToImages.xaml 的交互逻辑
    /// </summary>
    public partial class PDFToImages : System.Windows.Controls.UserControl, INotifyPropertyChanged
    {

        /// <summary>
        /// A plain List rather than an observable collection, so every change to it is followed by
        /// FileList.Items.Refresh() to update the view.
        /// </summary>
        private List<PdfFileItem> items;
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// A null name tells WPF that every property may have changed, so all bindings on this
        /// control are evaluated again.
        /// </summary>
        protected void OnPropertyChanged(string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        public PDFToImages()
        {
            InitializeComponent();
            
            // The list is created before it becomes ItemsSource and before the shell input is
            // attached, because the AddShellFiles callback appends to it.
            this.items = new List<PdfFileItem>();
            this.FileList.ItemsSource = items;
            FileListInputHelper.Attach(this.FileList, this, FileListInputKind.PdfOnly, AddShellFiles);
            this.OutputFolder = "";
            this.SelectedImageFormat = 1;
            this.SelectedImageQuality = 2;
            // Set last, so the first binding pass already sees the default folder, format and
            // quality.
            this.DataContext = this;
        }

        /// <summary>
        /// Walks up the visual tree from current itself and returns the first element of type T, or
        /// null when current is null or no ancestor matches.
        /// </summary>
        private static T FindAnchestor<T>(DependencyObject current)
        where T : DependencyObject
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
            // The event source is an element inside a row; climbing to its ListViewItem container
            // and asking the generator for the item maps the click back to the data object.
            var item = FindAnchestor<ListViewItem>((DependencyObject)e.OriginalSource);
            if(item == null){ return; }
            FileItem fItem = (FileItem)FileList.ItemContainerGenerator.ItemFromContainer(item);

            if (fItem == null) { return; }
            // Explorer opens the file with its default handler; the quotes keep paths with spaces
            // as one argument.
            Process.Start("explorer.exe", "\"" + fItem.FileName + "\"");
        }

        private void FileLocation(object sender, RoutedEventArgs e)
        {
            var item = FindAnchestor<ListViewItem>((DependencyObject)e.OriginalSource);
            if (item == null) { return; }
            FileItem fItem = (FileItem)FileList.ItemContainerGenerator.ItemFromContainer(item);

            if(fItem == null) { return; }
            // With "/select," Explorer opens the containing folder and highlights the file.
            string argument = "/select, \"" + fItem.FileName + "\"";
            Process.Start("explorer.exe", argument);
        }

        private void DeleteFile(object sender, RoutedEventArgs e)
        {
            var item = FindAnchestor<ListViewItem>((DependencyObject)e.OriginalSource);
            if(item == null) {  return; }
            PdfFileItem fItem = (PdfFileItem)FileList.ItemContainerGenerator.ItemFromContainer(item);
            if (fItem == null) { return; }
            items.Remove(fItem);

            // Each PageIndex becomes 1 plus the page counts of all earlier items, with negative
            // counts treated as 0; for counts 3, -1, 5 this gives 1, 4, 4.
            int pageIndex = 1;
            foreach(PdfFileItem fileItem in items)
            {
                fileItem.PageIndex = pageIndex;
                pageIndex += Math.Max(fileItem.PageCount, 0);
            }
            FileList.Items.Refresh();
            OnPropertyChanged();
        }

        private void ChooseOutPutFolder(object sender, RoutedEventArgs e)
        {
            // OutputFolder is changed only when the user confirms; because it is a plain
            // auto-property, the explicit notification below is what refreshes the bound text and
            // the convert state.
            var dlg = new Microsoft.Win32.OpenFolderDialog();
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
            OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();

            dlg.DefaultExt = ".pdf"; // Default file extension
            dlg.Filter = FileDialogFilters.PdfOnly; // Filter files by extension
            dlg.Multiselect = true;

            if (dlg.ShowDialog().GetValueOrDefault())
            {
                string[] files;
                files = dlg.FileNames;
                // New items continue the numbering after the pages already in the list.
                int pageIndex = 1;
                foreach (var item in items)
                {
                    pageIndex += Math.Max(item.PageCount, 0);
                }

                foreach (string file in files)
                {
                    // An unreadable file yields a count of zero or less; it is still added, shown
                    // red, and is later skipped by DoConvert because its page range is empty.
                    int pageCount = PdfiumExtendLib.get_file_page_count(file, "");
                    var theItem = new PdfFileItem()
                    {
                        FileName = file,
                        BackgroundColor = pageCount <= 0 ? new SolidColorBrush(Colors.Red) : new SolidColorBrush(Colors.White),
                        PageCount = pageCount,
                        PageIndex = pageIndex,
                        EndPage = pageCount,
                        StartPage = 1
                    };
                    // Math.Max keeps a failed file from moving the running index backwards.
                    pageIndex += Math.Max(pageCount, 0);
                    theItem.UpdateDateTime = System.IO.File.GetLastWriteTime(file);
                    items.Add(theItem);
                }
            }
            // The refresh and notification also run when the dialog is cancelled; they change
            // nothing then.
            FileList.Items.Refresh();
            OnPropertyChanged("isEnableConvertNow");
        }

        private void AddFolder(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFolderDialog();
            dlg.AddToRecent = false;
            dlg.Multiselect = true;

            if (dlg.ShowDialog() == true)
            {
                int pageIndex = 1;
                foreach (var item in items)
                {
                    pageIndex += Math.Max(item.PageCount, 0);
                }

                string[] folders = dlg.FolderNames;
                foreach (string folder in folders)
                {
                    // Only files directly inside each chosen folder are listed, not those in
                    // subfolders.
                    string[] files = Directory.GetFiles(folder);
                    foreach (string file in files)
                    {
                        if (file.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                        {
                            int pageCount = PdfiumExtendLib.get_file_page_count(file, null);
                            // Unlike AddFiles, PDFs whose page count is not positive are left out,
                            // so items added here always get a white background.
                            if (pageCount > 0)
                            {
                                var theItem = new PdfFileItem()
                                {
                                    FileName = file,
                                    BackgroundColor = pageCount == 0 ? new SolidColorBrush(Colors.Red) : new SolidColorBrush(Colors.White),
                                    PageCount = pageCount,
                                    PageIndex = pageIndex,
                                    EndPage = pageCount,
                                    StartPage = 1
                                };

                                pageIndex += pageCount;
                                theItem.UpdateDateTime = System.IO.File.GetLastWriteTime(file);
                                items.Add(theItem);
                            }

                        }
                    }
                }

                FileList.Items.Refresh();

                OnPropertyChanged();
            }

        }

        /// <summary>
        /// Shell files already carry their page count and date; AppendItems supplies the running
        /// pageIndex to the factory for each new item.
        /// </summary>
        private void AddShellFiles(IReadOnlyList<FileListInputFile> files)
        {
            FileListInputHelper.AppendItems(
                items,
                files,
                (file, pageIndex) => new PdfFileItem()
                {
                    FileName = file.FileName,
                    BackgroundColor = file.PageCount <= 0 ? new SolidColorBrush(Colors.Red) : new SolidColorBrush(Colors.White),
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
        /// Editing the folder text updates whether conversion can start.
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
            if(!Directory.Exists(OutputFolder))
            {
                Directory.CreateDirectory(OutputFolder);
            }
        }

        /// <summary>
        /// True only when OutputFolder is a rooted path, the list is not empty and no element in
        /// the visual tree has a validation error; "out" gives false, while "C:\out" passes this
        /// first test.
        /// </summary>
        public bool isEnableConvertNow
        {
            get
            {

                try
                {
                    // A null or malformed path makes GetFullPath throw, and the catch turns that
                    // into false.
                    string fullPath = System.IO.Path.GetFullPath(this.OutputFolder);
                    bool isRooted = System.IO.Path.IsPathRooted(this.OutputFolder);

                    if (!isRooted ){ return false; }                }
                catch (Exception ex)
                {
                    return false;
                }
                if (items.Count <= 0) { return false; }
                // A failed validation rule, such as PageRule on a page box, anywhere inside the
                // control disables conversion.
                if(IsValid(this))
                {
                    return true;
                }
                else
                {
                    return false;
                }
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
        /// Depth-first over the visual tree, stopping at the first element with an error; a null
        /// parent counts as valid.
        /// </summary>
        public static bool IsValid(DependencyObject parent)
        {
           if (parent == null)
               return true;
           if (Validation.GetHasError(parent))
               return false;
           for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
                {
                    var child = VisualTreeHelper.GetChild(parent, i);
                    if (!IsValid(child))
                        return false;
                }
                return true;
            
        }

        /// <summary>
        /// Same check over the logical tree; children that are not DependencyObjects, such as plain
        /// text content, are filtered out before recursing.
        /// </summary>
        private static bool IsValidOld(DependencyObject obj)
        {
            // Validation.GetHasError works for controls that have validation rules attached 
            if (Validation.GetHasError(obj))
                return false;

            // If this dependency object is a control, check its children 
            return LogicalTreeHelper.GetChildren(obj)
                .OfType<DependencyObject>()
                .All(IsValidOld);
        }

        private void DoConvert(object sender, RoutedEventArgs e)
        {
            // The output folder is ensured before anything else, including when the list is empty.
            CheckExistOrCreate(this.OutputFolder);
            if(items.Count <= 0) {  return; }

            // ShowDialog below blocks while the dialog runs theAction; afterwards an empty Message
            // means the run succeeded.
            Waiting waitingDialog = UiHelpers.CreateWaitingDialog();

                // Declared outside the action, so after the dialog closes it holds the path of the
                // last item converted, which the success dialog selects.
                string finalPathName = null;

            waitingDialog.theAction = new Action(()=>
                {
                    foreach (PdfFileItem aItem in items)
                    {
                    // Trailing separators are normalized, so "C:\out\" and "C:\out/" both become
                    // "C:\out\".
                    string newFolder = this.OutputFolder;
                    newFolder = newFolder.TrimEnd('\\');
                    newFolder = newFolder.TrimEnd('/');
                    newFolder += "\\";

                    // TIF output is a single file named after the PDF; any other format gets a
                    // subfolder of that name to hold the page images.
                    finalPathName = newFolder + System.IO.Path.GetFileNameWithoutExtension(aItem.FileName);
                    if (this.SelectedImageFormat == (int)PDFToImageType.Tif)
                    {
                        finalPathName += ".tif";
                    }
                    else
                    {
                        finalPathName += "\\";
                    }
                    // Existing names are skipped by appending a counter: "report.tif" then
                    // "report1.tif", "report2.tif", or "report\" then "report1\". Path.Exists
                    // matches both files and folders.
                    int nameCounter = 1;
                        while (System.IO.Path.Exists(finalPathName))
                        {
                        if (this.SelectedImageFormat == (int)PDFToImageType.Tif)
                        {
                            finalPathName = newFolder + System.IO.Path.GetFileNameWithoutExtension(aItem.FileName) + nameCounter.ToString() + ".tif" ;
                        }
                        else
                        {
                            finalPathName = newFolder + System.IO.Path.GetFileNameWithoutExtension(aItem.FileName) +nameCounter.ToString() +  "\\";
                        }
                            nameCounter++;
                        }

                        if (this.SelectedImageFormat != (int)PDFToImageType.Tif)
                        {
                            // The subfolder must exist before the native call writes into it.
                            System.IO.Directory.CreateDirectory(finalPathName);
                        }

                        int number_of_files = 0;
                        int page_from = aItem.StartPage;
                        int page_to = aItem.EndPage;

                        // The range is clamped: StartPage 0 becomes 1, and EndPage 50 on a 10-page
                        // file becomes 10. When page_to ends below page_from, as for an unreadable
                        // file, that file is skipped without error.
                        if (page_from < 1) { page_from = 1;}
                        if (page_to > aItem.PageCount) { page_to = aItem.PageCount; }

                        if (page_to >= page_from)
                        {
                            // The native call takes a zero-based first page and a page count, so
                            // pages 3 to 7 are passed as 2 and 5; format and quality are passed as
                            // their raw enum values.
                            int ret_value = PdfiumExtendLib.pdf_to_image(
                            aItem.FileName,
                            null,
                            (uint)(page_from -1),
                            (uint)(page_to - page_from + 1),
                            finalPathName,
                            (uint)this.SelectedImageQuality,
                            (uint)this.SelectedImageFormat,
                            ref number_of_files);
                            // A failure code ends the run, with the file's name in the message.
                            if (ret_value != 0)
                            {
                                throw new IOException(aItem.FileName + "\n" + LocalizationManager.GetString("Common_OperationFailed"));
                            }
                        }

                    }
                }
            );

            // Maps the format value to an extension for the statistics text; unknown values fall
            // back to ".jpg".
            string ImageFormatToStr(int format)
            {
                switch (format)
                {
                    case (int)PDFToImageType.Png: return ".png";
                    case (int)PDFToImageType.Jpg: return ".jpg";
                    case (int)PDFToImageType.Bmp: return ".bmp";
                    case (int)PDFToImageType.Gif: return ".gif";
                    case (int)PDFToImageType.Tif: return ".tif";
                    default: return ".jpg";
                }
            }

            waitingDialog.ShowDialog();

            // On failure, the message is sent to the app statistics and shown in a detailed error
            // box, and no success dialog opens.
            if (waitingDialog.Message != "")
            {
                App app = App.Current as App;               
                app?.do_stat("PDFToImages", waitingDialog.Message);
                UiHelpers.ShowErrorWithDetail(this, waitingDialog.Message);
               
                return;
            }

            App appSuccess = App.Current as App;
            // Records the number of files and the chosen format.
            appSuccess?.do_stat("PDFToImages", items.Count.ToString()  + " ImageFormate: " + ImageFormatToStr(this.SelectedImageFormat) );

            // Only the last output is selected in Explorer, even when several PDFs were converted.
            string combineStr = "/select, \"" + finalPathName + "\"";
            SuccessInfo successInfo = new SuccessInfo(
              
                combineStr);


            successInfo.ShowDialog();
        }

        /// <summary>
        /// Edits to the page boxes re-evaluate every binding, so a validation error immediately
        /// disables conversion.
        /// </summary>
        private void PageInputChanged(object sender, TextChangedEventArgs e)
        {
            OnPropertyChanged();
        }

        /// <summary>
        /// Plain properties without change notification; the radio handlers below and
        /// FormatorQualityChangeCommand set them.
        /// </summary>
        public int SelectedImageFormat { get; set; }
        public int SelectedImageQuality { get; set; }

      

        /// <summary>
        /// Reads the radio button's Tag string; a missing or unknown tag falls back to Jpg.
        /// </summary>
        private void FormatSelected(object sender, RoutedEventArgs e)
        {
            var theButton = sender as RadioButton;
            if (theButton == null) { return; }
            string tagInfo = theButton.Tag as string;
            if(tagInfo == "jpg") { this.SelectedImageFormat = (int)PDFToImageType.Jpg; }
            else if (tagInfo == "png") { this.SelectedImageFormat = (int)PDFToImageType.Png; }
            else if (tagInfo == "bmp") { this.SelectedImageFormat = (int)PDFToImageType.Bmp; }
            else if (tagInfo == "gif") { this.SelectedImageFormat = (int)PDFToImageType.Gif; }
            else if (tagInfo == "tif") { this.SelectedImageFormat = (int)PDFToImageType.Tif; }
            else { this.SelectedImageFormat = (int)PDFToImageType.Jpg; }
        }

        /// <summary>
        /// A missing or unknown tag falls back to High quality.
        /// </summary>
        private void QualitySelected(object sender, RoutedEventArgs e)
        {
            var theButton = sender as RadioButton;
            if (theButton == null) { return; }
            string tagInfo = theButton.Tag as string;
            if (tagInfo == "high") { this.SelectedImageQuality = (int)PDFToImageQuality.High; }
            else if (tagInfo == "medium") { this.SelectedImageQuality = (int)PDFToImageQuality.Medium; }
            else if (tagInfo == "low") { this.SelectedImageQuality = (int)PDFToImageQuality.Low; }
            else { this.SelectedImageQuality = (int)PDFToImageQuality.High; }
        }

        private void OpenSite(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // UseShellExecute lets the shell open the link in the default browser instead of
            // treating the URL as a program.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }
    }


    /// <summary>
    /// Writes a numeric parameter into the owner's format when changeType is 0, and into its
    /// quality for any other value.
    /// </summary>
    class FormatorQualityChangeCommand : ICommand
    {
        PDFToImages owner;
        int changeType;
        public FormatorQualityChangeCommand(PDFToImages theOwner , int type)//0 = format, 1 = quality
        {
            this.owner = theOwner;
            this.changeType = type;
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public event EventHandler CanExecuteChanged
        {
            // Forwards to CommandManager so WPF re-queries CanExecute, which here always allows
            // execution.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public void Execute(object parameter)
        {
            string strPara = parameter as string;
            if (strPara == null) { return; }
            // A parameter that is not a string is ignored, but a non-numeric string makes
            // Int32.Parse throw.
            int param = Int32.Parse(strPara);
            if (this.changeType == 0) { this.owner.SelectedImageFormat = param; }
            else { this.owner.SelectedImageQuality = param; }

        }
    }



    /// <summary>
    /// Adds a page range to FileItem; the setters raise no notification, so the list relies on
    /// Items.Refresh to show changes.
    /// </summary>
    class PdfFileItem : FileItem, INotifyPropertyChanged
    {
        int startPage;
        int endPage;
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }


        public PdfFileItem()
        {

            // Starts at zero; every add path then sets the count read from the file.
            PageCount = 0;

        }

        public int StartPage
        {
            get{return this.startPage;}
            set{ this.startPage = value;}
        }

        public int EndPage
        {
            get { return this.endPage; }
            set { this.endPage = value; }
        }

    }

    /// <summary>
    /// Accepts any non-empty text that parses as an int. Empty, non-numeric or overflowing input
    /// such as "", "abc" or "99999999999" fails with the localized message; "0" and "-5" pass, and
    /// DoConvert clamps them.
    /// </summary>
    public class PageRule : ValidationRule
    {
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            int page_index = 0;

            // A null value fails at the Length check, and the catch reports it as invalid input.
            try
            {
                if (((string)value).Length > 0)
                    page_index = int.Parse((String)value);
                else
                {
                    return new ValidationResult(false, LocalizationManager.GetString("Common_InvalidInput"));
                }
            }
            catch (Exception e)
            {
                return new ValidationResult(false, LocalizationManager.GetString("Common_InvalidInput"));
            }

            return ValidationResult.ValidResult;

        }
    }
}
