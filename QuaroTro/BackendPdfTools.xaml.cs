/*
 * A batch window for PDF tools, chosen by a command string. The user lists input files (EPUB for
 * EPubToPDF, otherwise PDF), picks an output folder and, for AddWaterMark, a PNG and a
 * transparency. Each file is then converted by running the PDFOfficeBack.exe backend process. PDF
 * inputs get their page counts on load; files that cannot be read are marked red and block
 * conversion. Work is handed to a Waiting dialog as its action, and any error is read from its
 * Message after the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using Microsoft.Win32;
using Path = System.IO.Path;

namespace QuaroTro;

public partial class BackendPdfTools : INotifyPropertyChanged
{
	/// <summary>
	/// "EPubToPDF" and "AddWaterMark" change behaviour here, and the command is passed to the
	/// backend as its operation.
	/// </summary>
	readonly string command;
	/// <summary>
	/// A plain List raises no change notifications, so each edit is followed by
	/// FileList.Items.Refresh().
	/// </summary>
	readonly List<FileItem> items = [];
	/// <summary>
	/// The number of binding validation errors currently present: it rises on Added and falls on
	/// Removed, and any nonzero value disables conversion.
	/// </summary>
	int validationErrors;
	/// <summary>
	/// Stored as a transparency percentage and turned into an opacity only when converting.
	/// </summary>
	int transparency = 90;

	public string OutputFolder { get; set; } = "";
	/// <summary>
	/// A null property name tells WPF that every property changed, so computed ones such as
	/// isEnableConvertNow are read again.
	/// </summary>
	private void Refresh() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
	public int Transparency
	{
		get => transparency;
		set
		{
			// Accepts 0 through 100 inclusive; anything else throws and leaves the stored value
			// unchanged.
			if (value is < 0 or > 100)
				throw new ArgumentOutOfRangeException(nameof(value), LocalizationManager.GetString("Watermark_InvalidTransparency"));
			transparency = value;
			Refresh();
		}
	}

	public event PropertyChangedEventHandler? PropertyChanged;

	public BackendPdfTools(string command)
	{
		this.command = command;
		InitializeComponent();
		// EPUB files have no page count, so that column is removed.
		if (command == ("EPubToPDF")) FileColumns.Columns.Remove(PageCountColumn);
		WatermarkSettings.Visibility = command == ("AddWaterMark") ? Visibility.Visible : Visibility.Collapsed;
		FileList.ItemsSource = items;
		FileListInputHelper.Attach(FileList, this,
			command == "EPubToPDF" ? FileListInputKind.EPub : FileListInputKind.Pdf,
			AddShellFiles);
		DataContext = this;
	}


	/// <summary>
	/// True only if the list is non-empty, there are no validation errors and the output folder is
	/// fully qualified: "C:\out" passes, while "out" or "\out" fail. For PDF commands, every file
	/// must also have a page count above zero.
	/// </summary>
	public bool isEnableConvertNow
	{
		get
		{
			if (items.Count > 0 && validationErrors == 0 && Path.IsPathFullyQualified(OutputFolder))
			{
				if (command == ("EPubToPDF")) return true;
				return items.All(item => item.PageCount > 0);
			}
			return false;
		}
	}

	void InputValidationChanged(object sender, ValidationErrorEventArgs e)
	{
		validationErrors += e.Action == ValidationErrorEventAction.Added ? 1 : -1;
		Refresh();
	}

	/// <summary>
	/// BeginInvoke delays the refresh until the current text-change handling has finished.
	/// </summary>
	void TransparencyInputChanged(object sender, TextChangedEventArgs e) => Dispatcher.BeginInvoke((Action)Refresh);
	void FolderChanged(object sender, TextChangedEventArgs e) => Refresh();

	void AddFiles(object sender, RoutedEventArgs e)
	{
		OpenFileDialog dialog = new()
		{
			Filter = command == "EPubToPDF" ? "EPUB (*.epub)|*.epub" : FileDialogFilters.PdfOnly,
			Multiselect = true
		};
		if (dialog.ShowDialog() == true) AddPaths(dialog.FileNames);
	}

	void AddFolder(object sender, RoutedEventArgs e)
	{
		OpenFolderDialog dialog = new() { Multiselect = true, AddToRecent = false };
		if (dialog.ShowDialog() == true)
		{
			try
			{
				// Takes only the top-level files of each chosen folder. An exception from any
				// folder aborts the whole add and is shown to the user.
				AddPaths(dialog.FolderNames.SelectMany(Directory.GetFiles));
			}
			catch (Exception ex)
			{
				UiHelpers.ShowErrorWithDetail(this, ex.Message);
			}
		}
	}

	void AddPaths(IEnumerable<string> paths)
	{
		string extension = command == "EPubToPDF" ? ".epub" : ".pdf";
		// Extensions are matched without regard to case, so "a.PDF" is kept for PDF commands while
		// "a.epub" is dropped.
		List<FileListInputFile> files = paths
			.Where(path => Path.GetExtension(path).Equals(extension, StringComparison.OrdinalIgnoreCase))
			.Select(path => new FileListInputFile { FileName = path, UpdateDateTime = File.GetLastWriteTime(path) })
			.ToList();
		AddShellFiles(files);
	}

	void AddShellFiles(IReadOnlyList<FileListInputFile> files)
	{
		if (command == "EPubToPDF")
		{
			// EPUB entries are added without opening the files.
			items.AddRange(files.Select(file => new FileItem
			{
				FileName = file.FileName,
				BackgroundColor = Brushes.White,
				UpdateDateTime = file.UpdateDateTime
			}));
			FileList.Items.Refresh();
			Refresh();
			return;
		}

		List<FileItem> loaded = [];
		Waiting loading = UiHelpers.CreateWaitingDialog();
		loading.theAction = () =>
		{
			foreach (FileListInputFile file in files)
			{
				// A count of zero or less marks the row red, and conversion stays disabled until
				// that row is removed.
				int count = PdfiumExtendLib.get_file_page_count(file.FileName, "");
				loaded.Add(new FileItem
				{
					FileName = file.FileName, PageCount = count,
					BackgroundColor = count > 0 ? Brushes.White : Brushes.Red,
					UpdateDateTime = file.UpdateDateTime
				});
			}
		};
		loading.ShowDialog();
		// Rows are added only after the dialog closes, and any error message is shown after the
		// list has been updated.
		items.AddRange(loaded);
		FileList.Items.Refresh();
		Refresh();
		if (loading.Message != "") UiHelpers.ShowErrorWithDetail(this, loading.Message);
	}

	void ChooseOutPutFolder(object sender, RoutedEventArgs e)
	{
		OpenFolderDialog dialog = new() { AddToRecent = false };
		if (dialog.ShowDialog() == true)
		{
			OutputFolder = dialog.FolderName;
			Refresh();
		}
	}
	
	void ChooseWatermark(object sender, RoutedEventArgs e)
	{
		OpenFileDialog dialog = new() { Filter = "PNG (*.png)|*.png", DefaultExt = ".png" };
		if (dialog.ShowDialog() == true) WatermarkPathBox.Text = dialog.FileName;
	}

	void ClearFiles(object sender, RoutedEventArgs e)
	{
		items.Clear();
		FileList.Items.Refresh();
		Refresh();
	}

	/// <summary>
	/// Each row's buttons take their FileItem as DataContext; the result is null for any other
	/// sender.
	/// </summary>
	private FileItem? RowItem(object sender) => (sender as FrameworkElement)?.DataContext as FileItem;
	void DeleteFile(object sender, RoutedEventArgs e)
	{
		if (RowItem(sender) is FileItem item) items.Remove(item);
		FileList.Items.Refresh();
		Refresh();
	}

	void OpenFile(object sender, RoutedEventArgs e)
	{
		if (RowItem(sender) is FileItem item)
			Process.Start(new ProcessStartInfo(item.FileName) { UseShellExecute = true });
	}

	void FileLocation(object sender, RoutedEventArgs e)
	{
		if (RowItem(sender) is FileItem item)
			Process.Start("explorer.exe", "/select, \"" + item.FileName + "\"");
	}
	/// <summary>
	/// Throws unless the path is fully qualified and the file decodes as a PNG whose frames can all
	/// be copied, so a bad watermark fails before any backend run. The stride is the bits per row
	/// rounded up to whole bytes: width 3 at 24 bpp gives (72+7)/8 = 9. Overflow in a product
	/// throws.
	/// </summary>
	internal static void ValidatePng(string path)
	{
		if (!Path.IsPathFullyQualified(path)) throw new InvalidDataException();
		using FileStream stream = File.OpenRead(path);
		var decoder = new PngBitmapDecoder(stream, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
		foreach (BitmapFrame frame in decoder.Frames)
		{
			int stride = checked(frame.PixelWidth * frame.Format.BitsPerPixel + 7) / 8;
			byte[] pixels = new byte[checked(stride * frame.PixelHeight)];
			frame.CopyPixels(pixels, stride, 0);
		}
	}
	/// <summary>
	/// Runs publish\PDFOfficeBack.exe from the app's base directory with the arguments operation,
	/// source, target and then the options. ArgumentList handles quoting. It throws an IOException
	/// if the exit code is nonzero or the target is missing or empty; the message is the source
	/// path plus the captured output, or a localized fallback.
	/// </summary>
	internal static void RunBackend(string operation, string source, string target, params string[] options)
	{
		string backendDirectory = Path.Combine(AppContext.BaseDirectory, "publish");
		ProcessStartInfo startInfo = new(Path.Combine(backendDirectory, "PDFOfficeBack.exe"))
		{
			WorkingDirectory = backendDirectory,
			UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden,
			RedirectStandardOutput = true, RedirectStandardError = true
		};
		foreach (string argument in new[] { operation, source, target }.Concat(options)) startInfo.ArgumentList.Add(argument);
		using Process process = Process.Start(startInfo) ?? throw new IOException("Unable to start PDFOfficeBack.exe");
		// Both streams start reading before WaitForExit, so a full output pipe cannot stall the
		// child process.
		var standardOutput = process.StandardOutput.ReadToEndAsync();
		var standardError = process.StandardError.ReadToEndAsync();
		process.WaitForExit();
		string diagnostics = (standardOutput.GetAwaiter().GetResult() + "\n" + standardError.GetAwaiter().GetResult()).Trim();
		if (process.ExitCode != 0 || !File.Exists(target) || new FileInfo(target).Length == 0)
			throw new IOException(source + "\n" + (diagnostics.Length > 0 ? diagnostics : LocalizationManager.GetString("Backend_ConversionFailed")));
	}
	void DoConvert(object sender, RoutedEventArgs e)
	{
		if (!isEnableConvertNow) return;
		string watermark = WatermarkPathBox.Text.Trim();
		if (command == "AddWaterMark")
		{
			try { ValidatePng(watermark); }
			catch (Exception) {
				string watermarkError = LocalizationManager.GetString("Watermark_InvalidPng");
				(Application.Current as App)?.do_stat(command, watermarkError);
				UiHelpers.ShowErrorWithDetail(this, watermarkError);
				return;
			}
		}
		// The file list, folder and opacity are captured before the action starts, so the work
		// uses the values from when Convert was pressed.
		FileItem[] batch = items.ToArray();
		string folder = OutputFolder;
		// For example, a transparency of 90 gives an opacity of 10, passed as an invariant-culture
		// string.
		int opacity = 100 - Transparency;
		string? finalPath = null;
		Waiting loading = UiHelpers.CreateWaitingDialog();
		loading.theAction = () =>
		{
			Directory.CreateDirectory(folder);
			foreach (FileItem item in batch)
			{
				string name = Path.GetFileNameWithoutExtension(item.FileName);
				string output = Path.Combine(folder, name + ".pdf");
				// Avoids overwriting existing files: if report.pdf and report1.pdf exist, the
				// output becomes report2.pdf.
				for (int number = 1; Path.Exists(output); number++) output = Path.Combine(folder, name + number + ".pdf");
				string[] options = command == "AddWaterMark" ? [opacity.ToString(CultureInfo.InvariantCulture), watermark] : [];
				// The first failing file throws and stops the remaining files; finalPath keeps the
				// last successful output.
				RunBackend(command, item.FileName, output, options); finalPath = output;
			}
		};
		loading.ShowDialog();
		(Application.Current as App)?.do_stat(command, loading.Message != "" ? loading.Message : batch.Length.ToString(CultureInfo.InvariantCulture));
		if (loading.Message != "") UiHelpers.ShowErrorWithDetail(this, loading.Message);
		else if (finalPath is not null) new SuccessInfo("/select, \"" + finalPath + "\"").ShowDialog();
	}
	
	void OpenSite(object sender, RequestNavigateEventArgs e)
	{
		Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
	}
}
