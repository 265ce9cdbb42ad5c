/*
 * A WPF view that lets the user pick PDF files and a page range for each, has an external backend
 * detect tables in them, previews the detected tables and writes the selected ones as CSV or XLSX.
 * Files live in `files` and detected tables in `tables`, and both are bound to lists. Editing a
 * file's range discards that file's tables and resets its `TableCount` to null, which re-enables
 * detection for it. Detection and export each run their work inside a waiting dialog and update
 * the UI only after it closes. `RefreshActions` recomputes button states and status text after
 * every change.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Win32;

namespace QuaroTro
{
    public partial class ExtractPdfTablesView : UserControl
    {
        /// <summary>
        /// Chosen by `GetOutputMode` from the `OutputFormat` selection, with `CsvPerTable` as the
        /// fallback for any unmatched item; it decides how tables are grouped into files and
        /// sheets.
        /// </summary>
        enum OutputMode
        {
            CsvPerTable,
            ExcelPerPdfPerTable,
            ExcelPerPdfSingleSheet,
            ExcelAllPdfsPerTable,
            ExcelAllPdfsSingleSheet
        }

        /// <summary>
        /// One input PDF. The page range is kept as raw text so the user can type invalid values;
        /// `TableCount` is null until detection has run for the current range, and 0 means
        /// detection found nothing.
        /// </summary>
        sealed class InputFile : INotifyPropertyChanged
        {
            string startPage, endPage;

            public InputFile(FileListInputFile file)
            {
                // The default range covers the whole document, e.g. "1" to "12" for a 12-page
                // file.
                startPage = "1";
                endPage = file.PageCount.ToString(CultureInfo.InvariantCulture);
                FileName = file.FileName;
                PageCount = file.PageCount;
            }

            public event PropertyChangedEventHandler PropertyChanged;
            public string FileName { get; }
            public int PageCount { get; }
            /// <summary>
            /// Raises no change notification; `RefreshActions` reads it directly after detection or
            /// clearing.
            /// </summary>
            public int? TableCount { get; set; }

            public bool IsRangeValid
            {
                get
                {
                    return TryGetRange(out int first, out int last);
                }
            }

            public string StartPage
            {
                get => startPage;
                set
                {
                    if (startPage == value) return;
                    startPage = value;
                    // Only `IsRangeValid` is announced, but the view's `PageRangeChanged` reacts
                    // to any notification from this object, so each range edit also discards the
                    // file's detected tables.
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsRangeValid"));
                }
            }

            public string EndPage
            {
                get => endPage;
                set
                {
                    if (endPage == value) return;
                    endPage = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsRangeValid"));
                }
            }

            public bool TryGetRange(out int first, out int last)
            {
                bool validStart = int.TryParse(StartPage, out first);
                bool validEnd = int.TryParse(EndPage, out last);
                // Both ends must parse and satisfy 1 <= first <= last <= PageCount. With PageCount
                // 10, "3".."10" passes, while "0".."5", "7".."4", "1".."11" and non-numeric text
                // fail.
                return (validStart && validEnd && first >= 1 && first <= last && last <= PageCount);
            }
        }

        sealed record TableData(
            int FirstPage,
            int LastPage,
            string[][] Rows
        );

        sealed record WorkbookSheet(
            string Name,
            IEnumerable<string[]> Rows
        );

        /// <summary>
        /// One table found in a source file, numbered from 1 within that file and selected for
        /// output by default.
        /// </summary>
        sealed class DetectedTable : INotifyPropertyChanged
        {
            bool isSelectedForOutput = true;

            public DetectedTable(InputFile source, int number, TableData data)
            {
                Source = source;
                Number = number;
                FileName = Path.GetFileName(source.FileName);
                Rows = data.Rows;
                // A single page shows as "4"; a span shows with an en dash, e.g. "3–5".
                PageRange = data.FirstPage == data.LastPage
                    ? data.FirstPage.ToString(CultureInfo.CurrentCulture)
                    : $"{data.FirstPage}–{data.LastPage}";
            }

            public event PropertyChangedEventHandler PropertyChanged;
            public InputFile Source { get; }
            public int Number { get; }
            public string FileName { get; }
            public string[][] Rows { get; }
            public string PageRange { get; }

            public bool IsSelectedForOutput
            {
                get => isSelectedForOutput;
                set
                {
                    if (isSelectedForOutput == value) return;
                    isSelectedForOutput = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelectedForOutput)));
                }
            }
        }

        /// <summary>
        /// `tables` only holds entries whose source is in `files` with a non-null `TableCount`;
        /// removal and range edits keep this by calling `ClearDetectedTables`.
        /// </summary>
        readonly ObservableCollection<InputFile> files = [];
        readonly ObservableCollection<DetectedTable> tables = [];

        public ExtractPdfTablesView()
        {
            InitializeComponent();
            InputList.ItemsSource = files;
            TableList.ItemsSource = tables;
            // Registers `AddFiles` as the callback for PDF files collected through `InputList`.
            FileListInputHelper.Attach(
                InputList,
                this,
                FileListInputKind.PdfOnly,
                AddFiles
            );
            // The handler is added on Load and removed on Unload so the static event holds no
            // reference to an unloaded view.
            Loaded += (_, _) =>
            {
                LocalizationManager.LanguageChanged += OnLanguageChanged;
                RefreshActions();
            };
            Unloaded += (_, _) => LocalizationManager.LanguageChanged -= OnLanguageChanged;
        }

        void OnLanguageChanged(object sender, EventArgs e)
        {
            RefreshActions();
        }

        void ChooseFiles(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = FileDialogFilters.PdfOnly,
                Multiselect = true
            };
            if (dialog.ShowDialog() == true)
                AddFiles(FileListInputHelper.CollectFiles(dialog.FileNames, FileListInputKind.PdfOnly));
        }

        void ChooseFolders(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog { Multiselect = true, AddToRecent = false };
            if (dialog.ShowDialog() == true)
                AddFiles(FileListInputHelper.CollectFiles(dialog.FolderNames, FileListInputKind.PdfOnly));
        }

        /// <summary>
        /// Skips paths already listed and duplicates within `inputs`, compared case-insensitively,
        /// because `existing.Add` returns false for both.
        /// </summary>
        void AddFiles(IReadOnlyList<FileListInputFile> inputs)
        {
            var existing = files.Select(file => file.FileName).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var input in inputs)
            {
                if (!existing.Add(input.FileName)) continue;
                var file = new InputFile(input);
                file.PropertyChanged += PageRangeChanged;
                files.Add(file);
            }
            RefreshActions();
        }

        /// <summary>
        /// Any notification from an `InputFile` drops its tables so detection runs again with the
        /// new range.
        /// </summary>
        void PageRangeChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender is InputFile file) ClearDetectedTables(file);
            RefreshActions();
        }

        void RemoveFile(object sender, RoutedEventArgs e)
        {
            // The clicked element's `DataContext` is the row's file; the handler is detached
            // before removal so the dropped object no longer calls into the view.
            if (((FrameworkElement)sender).DataContext is not InputFile file) return;
            file.PropertyChanged -= PageRangeChanged;
            ClearDetectedTables(file);
            files.Remove(file);
            RefreshActions();
        }

        void ClearFiles(object sender, RoutedEventArgs e)
        {
            // Handlers are detached before clearing so that cleared objects do not call back into
            // this view.
            foreach (var file in files) file.PropertyChanged -= PageRangeChanged;
            foreach (var table in tables) table.PropertyChanged -= OutputSelectionChanged;
            files.Clear();
            tables.Clear();
            RefreshActions();
        }

        void ClearDetectedTables(InputFile file)
        {
            // `ToArray` snapshots the matches, because removing from `tables` while enumerating
            // the live query would break the enumeration.
            foreach (var table in tables.Where(table => table.Source == file).ToArray())
            {
                table.PropertyChanged -= OutputSelectionChanged;
                tables.Remove(table);
            }
            // Null marks the file as needing detection again.
            file.TableCount = null;
        }

        void ChooseOutputFolder(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog { AddToRecent = false };
            if (dialog.ShowDialog() == true) OutputFolder.Text = dialog.FolderName;
        }

        void OutputFolderChanged(object sender, TextChangedEventArgs e)
        {
            RefreshActions();
        }

        void OutputSelectionChanged(object sender, PropertyChangedEventArgs e)
        {
            RefreshActions();
        }

        void RefreshActions()
        {
            // Returns when the named elements are not yet set, as for handlers raised while
            // `InitializeComponent` is still running.
            if (StatusText == null) return;
            bool rangeError = files.Any(file => !file.IsRangeValid);
            // Detection needs every range to be valid and at least one file not yet detected.
            DetectButton.IsEnabled = !rangeError && files.Any(file => file.TableCount == null);
            // Export needs a fully qualified folder path (a relative path like "out" disables it)
            // and at least one selected table.
            ExtractButton.IsEnabled = Path.IsPathFullyQualified(OutputFolder.Text.Trim())
                && tables.Any(table => table.IsSelectedForOutput);
            if (rangeError)
            {
                StatusText.Text = LocalizationManager.GetString("PdfTables_InvalidPageRange");
                return;
            }
            // Names the files that were detected but yielded zero tables.
            string[] noneFound = files
                .Where(file => file.TableCount == 0)
                .Select(file => Path.GetFileName(file.FileName))
                .ToArray();
            StatusText.Text = noneFound.Length == 0
                ? ""
                : LocalizationManager.Format("PdfTables_NoTables", string.Join(", ", noneFound));
        }

        /// <summary>
        /// Rechecks the enabled state, then snapshots the pending files with their ranges before
        /// the dialog runs. A failing file adds its message to the error list and the loop moves on
        /// to the rest.
        /// </summary>
        void DetectTables(object sender, RoutedEventArgs e)
        {
            if (!DetectButton.IsEnabled) return;
            var jobs = files.Where(file => file.TableCount == null).Select(file =>
            {
                // The result is ignored because the button is only enabled when every range is
                // valid.
                file.TryGetRange(out int first, out int last);
                return (file, first, last);
            }).ToArray();
            var results = new List<(InputFile File, List<TableData> Tables)>();
            var errors = new List<string>();
            var waiting = UiHelpers.CreateWaitingDialog();
            // The action touches only the job snapshot and local lists; the observable collections
            // and `TableCount` are updated after `ShowDialog` returns.
            waiting.theAction = () =>
            {
                foreach (var (file, first, last) in jobs)
                {
                    try
                    {
                        results.Add((file, ReadTables(file.FileName, first, last)));
                    }
                    catch (Exception ex)
                    {
                        errors.Add(ex.Message);
                    }
                }
            };
            waiting.ShowDialog();
            foreach (var result in results)
            {
                result.File.TableCount = result.Tables.Count;
                for (int index = 0; index < result.Tables.Count; index++)
                {
                    var table = new DetectedTable(result.File, index + 1, result.Tables[index]);
                    table.PropertyChanged += OutputSelectionChanged;
                    tables.Add(table);
                }
            }
            // Selects the first table when nothing is selected, so the preview fills in at once.
            if (TableList.SelectedItem == null && tables.Count > 0) TableList.SelectedIndex = 0;
            RefreshActions();
            ShowErrors(waiting, errors);
        }

        /// <summary>
        /// The backend writes the tables for pages first..last as JSON to a temp file, which is
        /// read into `TableData` records. A JSON null raises `InvalidDataException` carrying the
        /// path. The `finally` block deletes the temp file on success and failure alike.
        /// </summary>
        static List<TableData> ReadTables(string path, int first, int last)
        {
            string json = Path.GetTempFileName();
            try
            {
                BackendPdfTools.RunBackend(
                    "ExtractPdfTables",
                    path,
                    json,
                    first.ToString(CultureInfo.InvariantCulture),
                    last.ToString(CultureInfo.InvariantCulture)
                );
                using var input = File.OpenRead(json);
                return JsonSerializer.Deserialize<List<TableData>>(input) ?? throw new InvalidDataException(path);
            }
            finally
            {
                File.Delete(json);
            }
        }

        /// <summary>
        /// Clicking anywhere in a row makes it the selected table, which drives the preview.
        /// </summary>
        void SelectTableForPreview(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (((FrameworkElement)sender).DataContext is DetectedTable table)
                TableList.SelectedItem = table;
        }

        /// <summary>
        /// Clears the old grid, then builds one column per cell of the first row, with 1-based
        /// headers and an indexer binding into each `string[]` row.
        /// </summary>
        void ShowPreview(object sender, SelectionChangedEventArgs e)
        {
            PreviewGrid.ItemsSource = null;
            PreviewGrid.Columns.Clear();
            if (TableList.SelectedItem is not DetectedTable table) return;
            for (int column = 0; column < table.Rows[0].Length; column++)
            {
                PreviewGrid.Columns.Add(new DataGridTextColumn
                {
                    Header = column + 1,
                    Binding = new Binding($"[{column}]"),
                    MinWidth = 64
                });
            }
            PreviewGrid.ItemsSource = table.Rows;
        }

        /// <summary>
        /// Flags follow from the mode; e.g. `ExcelAllPdfsSingleSheet` gives `singleSheet`,
        /// `combineFiles` and `excel` all true, so one workbook holds every table on one sheet.
        /// </summary>
        void ExtractSelectedTables(object sender, RoutedEventArgs e)
        {
            if (!ExtractButton.IsEnabled) return;
            var outputMode = GetOutputMode();
            bool singleSheet = outputMode == OutputMode.ExcelPerPdfSingleSheet
                || outputMode == OutputMode.ExcelAllPdfsSingleSheet;
            bool combineFiles = outputMode == OutputMode.ExcelAllPdfsPerTable
                || outputMode == OutputMode.ExcelAllPdfsSingleSheet;
            bool excel = outputMode != OutputMode.CsvPerTable;
            string folder = OutputFolder.Text.Trim();
            // A single sheet takes the plural label; per-table sheets take the singular one plus a
            // number.
            string sheetLabel = LocalizationManager.GetString(singleSheet ? "PdfTables_Tables" : "PdfTables_Table");
            string combinedWorkbookName = combineFiles
                ? LocalizationManager.GetString("PdfTables_Tables")
                : null;
            // The lookup keeps the table order within each file, and walking `files` orders the
            // groups as the file list is ordered; files with no selection yield nothing.
            var selectedByFile = tables.Where(table => table.IsSelectedForOutput).ToLookup(table => table.Source);
            var allSelected = files.SelectMany(file => selectedByFile[file]).ToArray();
            var outputGroups = GroupTablesForOutput(allSelected, outputMode);
            int extractedTables = 0, extractedFiles = 0;
            string lastPath = null;
            var errors = new List<string>();
            var waiting = UiHelpers.CreateWaitingDialog();
            waiting.theAction = () =>
            {
                // The folder is created inside the action, so a failure there is reported through
                // the dialog's message.
                Directory.CreateDirectory(folder);
                foreach (var outputGroup in outputGroups)
                {
                    try
                    {
                        lastPath = excel
                            ? SaveWorkbook(
                                outputGroup,
                                folder,
                                sheetLabel,
                                singleSheet,
                                combinedWorkbookName
                            )
                            : SaveCsvTable(outputGroup[0], folder);
                        extractedTables += outputGroup.Length;
                        extractedFiles++;
                    }
                    catch (Exception ex)
                    {
                        // Errors are labelled with the combined workbook name when there is one,
                        // otherwise with the group's first PDF name.
                        errors.Add((combinedWorkbookName ?? outputGroup[0].FileName) + "\n" + ex.Message);
                    }
                }
            };
            waiting.ShowDialog();
            // "Success" needs no per-group errors and an empty dialog message; "Failed" means no
            // file was written; anything else is "Partial".
            string status = errors.Count == 0 && waiting.Message.Length == 0
                ? "Success"
                : (extractedFiles == 0 ? "Failed" : "Partial");
            string format = excel ? "XLSX" : "CSV";
            string sheets = singleSheet ? "AllTables" : excel ? "PerTable" : "None";
            (Application.Current as App)?.do_stat(
                "ExtractPdfTables",
                FormattableString.Invariant(
                    $"Status: {status}, Format: {format}, Sheets: {sheets}, Mode: {outputMode}, Tables: {extractedTables}/{allSelected.Length}, Files: {extractedFiles}/{outputGroups.Length}"
                )
            );
            // The success dialog appears only when there were no errors, with an argument that
            // selects the last written file.
            if (!ShowErrors(waiting, errors) && lastPath != null)
            {
                var success = new SuccessInfo("/select, \"" + lastPath + "\"");
                success.ShowDialog();
            }
        }

        OutputMode GetOutputMode()
        {
            object selected = OutputFormat.SelectedItem;
            if (selected == ExcelPerPdfPerTableOption) return OutputMode.ExcelPerPdfPerTable;
            if (selected == ExcelPerPdfSingleSheetOption) return OutputMode.ExcelPerPdfSingleSheet;
            if (selected == ExcelAllPdfsPerTableOption) return OutputMode.ExcelAllPdfsPerTable;
            if (selected == ExcelAllPdfsSingleSheetOption) return OutputMode.ExcelAllPdfsSingleSheet;
            return OutputMode.CsvPerTable;
        }

        /// <summary>
        /// With PDF A holding two tables and B one: CSV gives three groups, the per-PDF modes give
        /// [A1, A2] and [B1], and the all-PDF modes give one group of three.
        /// </summary>
        static DetectedTable[][] GroupTablesForOutput(DetectedTable[] tables, OutputMode mode)
        {
            return mode switch
            {
                OutputMode.CsvPerTable => tables.Select(table => new[] { table }).ToArray(),
                OutputMode.ExcelPerPdfPerTable
                    or OutputMode.ExcelPerPdfSingleSheet =>
                    tables.GroupBy(table => table.Source).Select(group => group.ToArray()).ToArray(),
                _ => [tables]
            };
        }

        /// <summary>
        /// Adds a "-table-N" suffix only when the source has several tables, e.g. "report-table-2".
        /// Writes to a new temp file in the target folder (UTF-8 with BOM, CRLF line ends), then
        /// moves it to a unique name; deleting a path that has already been moved does nothing.
        /// </summary>
        static string SaveCsvTable(DetectedTable table, string folder)
        {
            string baseName = Path.GetFileNameWithoutExtension(table.FileName);
            if (table.Source.TableCount > 1)
                baseName += "-table-" + table.Number.ToString(CultureInfo.InvariantCulture);
            string tempPath = Path.Combine(folder, $".{Guid.NewGuid():N}.tmp");
            try
            {
                using (var output = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write))
                using (var writer = new StreamWriter(output, new UTF8Encoding(true)))
                {
                    writer.NewLine = "\r\n";
                    foreach (string[] row in table.Rows)
                    {
                        // Every cell is quoted, with inner quotes doubled, so `a"b` becomes
                        // `"a""b"`.
                        writer.WriteLine(string.Join(",", row.Select(cell =>
                            "\"" + cell.Replace("\"", "\"\"") + "\"")));
                    }
                }
                return ConversionOutputFile.MoveToUniquePath(tempPath, folder, baseName, ".csv");
            }
            finally
            {
                File.Delete(tempPath);
            }
        }

        /// <summary>
        /// Builds the sheet list, serializes it to a JSON temp file, has the backend write the
        /// workbook to a temp file in the target folder, then moves it to a unique name. Sheets are
        /// named by the label alone (single sheet), by label plus table number (one PDF), or by
        /// `CombinedSheetName` with the table's position across all PDFs.
        /// </summary>
        static string SaveWorkbook(
            DetectedTable[] tables,
            string folder,
            string sheetLabel,
            bool singleSheet,
            string combinedWorkbookName
        )
        {
            string baseName = combinedWorkbookName ?? Path.GetFileNameWithoutExtension(tables[0].FileName);
            string tempWorkbook = Path.Combine(folder, $".{Guid.NewGuid():N}.xlsx");
            string sheetsInput = Path.GetTempFileName();
            try
            {
                WorkbookSheet[] sheets = singleSheet
                    ? [new WorkbookSheet(sheetLabel, RowsWithSeparators(tables))]
                    : tables.Select((table, index) => new WorkbookSheet(
                        combinedWorkbookName == null
                            ? sheetLabel + " " + table.Number.ToString(CultureInfo.InvariantCulture)
                            : CombinedSheetName(table.FileName, index),
                        table.Rows
                    )).ToArray();
                using (var output = File.OpenWrite(sheetsInput))
                    JsonSerializer.Serialize(output, sheets);
                BackendPdfTools.RunBackend("WritePdfTablesWorkbook", sheetsInput, tempWorkbook);
                return ConversionOutputFile.MoveToUniquePath(tempWorkbook, folder, baseName, ".xlsx");
            }
            finally
            {
                File.Delete(sheetsInput);
                File.Delete(tempWorkbook);
            }
        }

        /// <summary>
        /// Makes a sheet name: characters Excel rejects in sheet names become '_', the 1-based
        /// position is prefixed, and the result is cut to Excel's 31-character limit. The cut steps
        /// back one place so it does not split a surrogate pair, and trailing spaces and
        /// apostrophes are trimmed. E.g. index 2 and "Q1: sales" give "3 Q1_ sales".
        /// </summary>
        static string CombinedSheetName(string fileName, int index)
        {
            string baseName = Path.GetFileNameWithoutExtension(fileName);
            baseName = new string(baseName.Select(ch =>
                "[]:*?/\\".Contains(ch) || char.IsControl(ch) ? '_' : ch
            ).ToArray());
            string prefix = (index + 1).ToString(CultureInfo.InvariantCulture) + " ";
            int maximumLength = Math.Min(baseName.Length, 31 - prefix.Length);
            if (maximumLength > 0 && char.IsHighSurrogate(baseName[maximumLength - 1]))
                maximumLength--;
            return (prefix + baseName[..maximumLength]).TrimEnd(trimChars: [' ', '\'']);
        }

        /// <summary>
        /// Puts an empty row between consecutive tables; the rows are produced lazily as the sheets
        /// are serialized.
        /// </summary>
        static IEnumerable<string[]> RowsWithSeparators(DetectedTable[] tables)
        {
            for (int tableIndex = 0; tableIndex < tables.Length; tableIndex++)
            {
                if (tableIndex > 0) yield return [];
                foreach (string[] row in tables[tableIndex].Rows) yield return row;
            }
        }

        /// <summary>
        /// Appends the dialog's own message to the list, shows everything in one error box, and
        /// returns whether anything was shown.
        /// </summary>
        bool ShowErrors(Waiting waiting, List<string> errors)
        {
            if (waiting.Message.Length > 0) errors.Add(waiting.Message);
            if (errors.Count == 0) return false;
            UiHelpers.ShowErrorWithDetail(this, string.Join("\n\n", errors));
            return true;
        }
    }
}
