/*
 * Lists PDF or XPS files, reads each one's page count, lets the user set a page range per file,
 * and runs a backend conversion command for each file into one output folder. Files arrive from
 * the dialogs or from FileListInputHelper through AddFiles, which wraps each in a ConversionFile
 * and listens for its IsRangeValid notifications. RefreshConversionState recomputes the convert
 * button and range error whenever the list, a range or the output folder changes. ConvertFiles
 * copies the ranges first, then converts each file to a hidden temporary name inside a waiting
 * dialog before moving it to its final name.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using System.Windows;
using System.Windows.Controls;

namespace QuaroTro {

    /// <summary>
    /// Converts PDFs to XPS documents and XPS documents to PDFs.
    /// </summary>
    public partial class XpsConversionView : UserControl {
        /// <summary>
        /// Besides naming XPS elements, its NamespaceName plus "/fixedrepresentation" forms the
        /// package relationship type that leads to the root document sequence.
        /// </summary>
        private static readonly XNamespace XpsNamespace = "http://schemas.microsoft.com/xps/2005/06";
        private readonly ObservableCollection<ConversionFile> files = new ObservableCollection<ConversionFile>();
        /// <summary>
        /// Chooses the direction: dialog filter, page-count reader, backend command, output
        /// extension and whether the preserve-text flag is sent.
        /// </summary>
        private readonly bool sourceIsPdf;
        private readonly FileListInputKind inputKind;

        /// <summary>Initializes the shared conversion surface for PDF→XPS or XPS→PDF.</summary>
        public XpsConversionView(bool sourceIsPdf) {
            this.sourceIsPdf = sourceIsPdf;
            inputKind = sourceIsPdf ? FileListInputKind.Pdf : FileListInputKind.Xps;
            InitializeComponent();
            // Only PDF→XPS passes the preserve-text argument, so the checkbox is hidden for XPS
            // sources.
            PreserveTransparentText.Visibility = sourceIsPdf ? Visibility.Visible : Visibility.Collapsed;
            FileList.ItemsSource = files;
            // AddFiles is the callback that receives the files the helper collects for FileList.
            FileListInputHelper.Attach(FileList, this, inputKind, AddFiles);
        }

        private void ChooseFiles(object sender, RoutedEventArgs e) {
            var dialog = new OpenFileDialog {
                Filter = sourceIsPdf ? FileDialogFilters.PdfOnly : "XPS (*.xps)|*.xps",
                Multiselect = true
            };
            if (dialog.ShowDialog() == true) AddFiles(FileListInputHelper.CollectFiles(dialog.FileNames, inputKind));
        }

        private void ChooseFolders(object sender, RoutedEventArgs e) {
            var dialog = new OpenFolderDialog { Multiselect = true, AddToRecent = false };
            if (dialog.ShowDialog() == true) AddFiles(FileListInputHelper.CollectFiles(dialog.FolderNames, inputKind));
        }

        /// <summary>
        /// Rows are added and validated at once, then page counts are filled in one file at a time;
        /// the PDF count is read on the calling thread, while the XPS count runs on a worker
        /// thread.
        /// </summary>
        private async void AddFiles(IReadOnlyList<FileListInputFile> inputs) {
            if (inputs.Count == 0) return;
            var added = inputs.Select(file => new ConversionFile(file)).ToArray();
            foreach (var entry in added) {
                // StartPage, EndPage and SetPageCount all raise IsRangeValid, so any range edit or
                // arriving page count re-enables or disables conversion.
                entry.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(ConversionFile.IsRangeValid)) RefreshConversionState(); };
                files.Add(entry);
            }
            // Before counts arrive, PageCount is null, so a range only needs a start of at least 1
            // and is checked against no upper bound.
            RefreshConversionState();
            foreach (var entry in added) {
                // The user may remove or clear rows while earlier counts are awaited; removed
                // entries are skipped and never updated.
                if (!files.Contains(entry)) continue;
                int? count = sourceIsPdf ? ReadPdfPageCount(entry.FileName) : await Task.Run(() => ReadXpsPageCount(entry.FileName));
                if (files.Contains(entry)) entry.SetPageCount(count);
            }
        }

        /// <summary>
        /// A zero or negative count, or a native library that cannot be loaded, gives null, which
        /// marks the row's page count as unavailable.
        /// </summary>
        private static int? ReadPdfPageCount(string path) {
            try {
                int count = PdfiumExtendLib.get_file_page_count(path, null);
                return count > 0 ? count : null;
            } catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException) {
                return null;
            }
        }

        /// <summary>
        /// Follows package relationship → FixedDocumentSequence part → each DocumentReference's
        /// FixedDocument, and sums PageContent elements; for documents with 3 and 4 pages the
        /// result is 7. Any missing part, wrong root or bad reference gives null rather than a
        /// partial count.
        /// </summary>
        private static int? ReadXpsPageCount(string path) {
            try {
                using var package = Package.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                var fixedRepresentation = package.GetRelationshipsByType(XpsNamespace.NamespaceName + "/fixedrepresentation")
                    .FirstOrDefault(candidate => candidate.TargetMode == TargetMode.Internal);
                if (fixedRepresentation == null) return null;
                var sequenceUri = PackUriHelper.ResolvePartUri(fixedRepresentation.SourceUri, fixedRepresentation.TargetUri);
                var sequence = ReadXpsPart(package.GetPart(sequenceUri), XpsNamespace + "FixedDocumentSequence");
                if (sequence == null) return null;
                int count = 0;
                foreach (var reference in sequence.Elements(XpsNamespace + "DocumentReference")) {
                    // A missing Source attribute or one that is not a relative URI ends the count
                    // with null.
                    if (!Uri.TryCreate(reference.Attribute("Source")?.Value, UriKind.Relative, out var relativeUri)) return null;
                    var documentUri = PackUriHelper.ResolvePartUri(sequenceUri, relativeUri);
                    var document = ReadXpsPart(package.GetPart(documentUri), XpsNamespace + "FixedDocument");
                    if (document == null) return null;
                    // checked turns an overflowing sum into an OverflowException, which the filter
                    // below maps to null.
                    checked { count += document.Elements(XpsNamespace + "PageContent").Count(); }
                }
                return count > 0 ? count : null;
            } catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or XmlException or InvalidOperationException or ArgumentException or FormatException or OverflowException) {
                return null;
            }
        }

        /// <summary>
        /// Returns the root only when its name matches expectedRoot, else null. DTDs are
        /// prohibited, so a part containing one throws XmlException, which ReadXpsPageCount
        /// catches.
        /// </summary>
        private static XElement ReadXpsPart(PackagePart part, XName expectedRoot) {
            using var stream = part.GetStream(FileMode.Open, FileAccess.Read);
            using var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit });
            var document = XDocument.Load(reader);
            return document.Root?.Name == expectedRoot ? document.Root : null;
        }

        private void ChooseOutputFolder(object sender, RoutedEventArgs e) {
            var dialog = new OpenFolderDialog { AddToRecent = false };
            if (dialog.ShowDialog() == true) OutputFolder.Text = dialog.FolderName;
        }

        private void OutputFolderChanged(object sender, TextChangedEventArgs e) => RefreshConversionState();
        private void ClearFiles(object sender, RoutedEventArgs e) { files.Clear(); RefreshConversionState(); }
        private void RemoveFile(object sender, RoutedEventArgs e) {
            if ((sender as FrameworkElement)?.DataContext is ConversionFile file) files.Remove(file);
            RefreshConversionState();
        }
        private void OpenFile(object sender, RoutedEventArgs e) {
            // The path is quoted so explorer receives it as one argument even with spaces.
            if ((sender as FrameworkElement)?.DataContext is ConversionFile file) Process.Start("explorer.exe", "\"" + file.FileName + "\"");
        }
        private void ShowFileLocation(object sender, RoutedEventArgs e) {
            // "/select," makes explorer open the containing folder with the file highlighted.
            if ((sender as FrameworkElement)?.DataContext is ConversionFile file) Process.Start("explorer.exe", "/select, \"" + file.FileName + "\"");
        }
        private void OpenSite(object sender, System.Windows.Navigation.RequestNavigateEventArgs e) => Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });

        private void RefreshConversionState() {
            // Skips work while ConvertButton is not yet connected, so events raised during
            // InitializeComponent do nothing.
            if (ConvertButton == null) return;
            bool rangesAreValid = files.All(file => file.IsRangeValid);
            RangeError.Visibility = rangesAreValid ? Visibility.Collapsed : Visibility.Visible;
            // Requires at least one file, every range valid, and a fully qualified folder after
            // trimming: "C:\out" passes, "out" and "C:out" do not.
            ConvertButton.IsEnabled = files.Count > 0 && rangesAreValid && Path.IsPathFullyQualified(OutputFolder.Text.Trim());
        }

        private void ConvertFiles(object sender, RoutedEventArgs e) {
            // Repeats the enablement check so a call while disabled does nothing.
            if (!ConvertButton.IsEnabled) return;
            // Ranges are copied on the UI thread before the background action runs. When a file
            // has neither an end page nor a count, TryGetRange leaves last at -1, so "-1" is sent
            // as the last page.
            var jobs = files.Select(file => {
                file.TryGetRange(out int first, out int last);
                return (file.FileName,
                    First: first.ToString(CultureInfo.InvariantCulture),
                    Last: last.ToString(CultureInfo.InvariantCulture));
            }).ToArray();
            string outputDirectory = OutputFolder.Text.Trim();
            string command = sourceIsPdf ? "PDFToXPS" : "XPSToPDF";
            string extension = sourceIsPdf ? ".xps" : ".pdf";
            bool preserveText = PreserveTransparentText.IsChecked == true;
            int convertedFiles = 0;
            string lastOutput = null;
            var errors = new List<string>();
            var dlg = UiHelpers.CreateWaitingDialog();
            dlg.theAction = () => {
                Directory.CreateDirectory(outputDirectory);
                foreach (var job in jobs) {
                    // A dot-prefixed GUID name in the output folder keeps unfinished output apart
                    // from real names; the finally block deletes it, and File.Delete does not
                    // throw once the file has already been moved away.
                    string temporaryOutputPath = Path.Combine(outputDirectory, $".{Guid.NewGuid():N}{extension}");
                    // PDF sources add preserveText as "True" or "False".
                    string[] arguments = sourceIsPdf ?
                        [job.First, job.Last, preserveText.ToString()] :
                        [job.First, job.Last];
                    try {
                        BackendPdfTools.RunBackend(command, job.FileName, temporaryOutputPath, arguments);
                        // The final path of the latest success is kept for the success dialog.
                        lastOutput = ConversionOutputFile.MoveToUniquePath(temporaryOutputPath, outputDirectory,
                            Path.GetFileNameWithoutExtension(job.FileName), extension);
                        convertedFiles++;
                    } catch (Exception ex) {
                        errors.Add(ex.Message);
                    } finally {
                        File.Delete(temporaryOutputPath);
                    }
                }
            };
            dlg.ShowDialog();
            // A non-empty dialog message counts as one more error.
            if (dlg.Message.Length > 0) errors.Add(dlg.Message);
            // With 3 jobs, 2 converted and 1 error, status is "Partial" and the text reads "Files:
            // 2/3".
            string status = errors.Count == 0 ? "Success" : convertedFiles == 0 ? "Failed" : "Partial";
            string stat = FormattableString.Invariant($"Status: {status}, Files: {convertedFiles}/{jobs.Length}");
            if (sourceIsPdf) stat += $", Preserve OCR text: {preserveText}";
            (Application.Current as App)?.do_stat(command, stat);
            if (errors.Count > 0) {
                UiHelpers.ShowErrorWithDetail(this, string.Join("\n\n", errors));
            } else if (lastOutput != null) {
                var ok = new SuccessInfo("/select, \"" + lastOutput + "\"");
                ok.ShowDialog();
            }
        }

        /// <summary>
        /// Row model for one file: start and end text, page count, and the range rule that gates
        /// conversion.
        /// </summary>
        private sealed class ConversionFile : INotifyPropertyChanged {
            private string startPage;private string endPage;
            public ConversionFile(FileListInputFile file) {
                FileName = file.FileName;
                UpdateDateTime = file.UpdateDateTime;
                // Start defaults to "1"; endPage stays null, meaning "up to the page count".
                startPage = "1";
            }
            public event PropertyChangedEventHandler PropertyChanged;
            public string FileName { get; }
            public DateTime UpdateDateTime { get; }
            public int? PageCount { get; private set; }
            public bool PageCountUnavailable { get; private set; }
            public bool IsRangeValid => TryGetRange(out _, out _);
            public string StartPage {
                get => startPage;
                // Only IsRangeValid is raised, not StartPage, so the row's validity is what
                // listeners recompute.
                set { startPage = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsRangeValid))); }
            }
            public string EndPage {
                // Shows the typed end if any, otherwise the page count, otherwise empty text.
                get => endPage ?? PageCount?.ToString(CultureInfo.InvariantCulture) ?? "";
                set { endPage = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsRangeValid))); }
            }
            public void SetPageCount(int? count) {
                PageCount = count;
                PageCountUnavailable = !count.HasValue;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PageCount)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PageCountUnavailable)));
                // EndPage only changes visibly when it is derived from the count, that is, when
                // nothing was typed.
                if (endPage == null) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EndPage)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsRangeValid)));
            }
            /// <summary>
            /// Start must parse, be at least 1 and not exceed a known count. End is either absent,
            /// when nothing was typed and no count is known, leaving end at -1, or must parse
            /// between start and the count. With count 10, start "3" and no typed end, EndPage is
            /// "10" and the range 3–10 is valid.
            /// </summary>
            public bool TryGetRange(out int start, out int end) {
                end = -1;
                return int.TryParse(StartPage, out start) && start >= 1 && (PageCount == null || start <= PageCount.Value)
                    && ((endPage == null && PageCount == null) || (int.TryParse(EndPage, out end) && start <= end
                    && (PageCount == null || end <= PageCount.Value)));
            }
        }
    }
}
