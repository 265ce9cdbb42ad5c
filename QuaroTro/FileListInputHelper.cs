/*
 * Lets a WPF ListView take files in three ways: drag-and-drop from the shell, Ctrl+V, or a Paste
 * entry in its context menu. Matching files are passed to a callback that the caller supplies.
 * Attach wires every handler. Each route gathers path strings, and CollectFiles expands folders
 * one level, filters by the extension set of the chosen kind, and reads page count, size and last
 * write time. Only keyboard paste asks the user to confirm first. AppendItems then numbers new
 * items by continuing the running page total of the existing list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO;

namespace QuaroTro;

/// <summary>
/// Which files a list accepts. Pdf and EPub are other names for PdfOnly and EpubOnly.
/// </summary>
internal enum FileListInputKind
{
    PdfOnly,
    ImagesOnly,
    PdfAndImages,
    EpubOnly,
    Xps,
    /// <summary>
    /// These aliases share the underlying values, so a switch arm on PdfOnly also matches Pdf.
    /// </summary>
    Pdf = PdfOnly,
    EPub = EpubOnly
}

/// <summary>
/// One accepted file, with the metadata read when it was collected. PageCount can be zero or less
/// for a file that was named directly by path.
/// </summary>
internal sealed class FileListInputFile
{
    public required string FileName { get; init; }
    public int PageCount { get; init; }
    public DateTime UpdateDateTime { get; init; }
    public long FileSize { get; init; }
}

internal static class FileListInputHelper
{
    /// <summary>
    /// Comparison ignores case, so ".PDF" and ".Jpg" also match.
    /// </summary>
    private static readonly HashSet<string> PdfExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".pdf"
    };

    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".tif", ".tiff", ".gif", ".bmp"
    };

    /// <summary>
    /// Wires drag-drop, paste and focus handling onto listView. owner supplies the window for the
    /// confirmation dialog and, when it is a UIElement, a second key hook. Calling this twice on
    /// one list adds a second Paste item and duplicate handlers.
    /// </summary>
    public static void Attach(
        ListView listView,
        DependencyObject owner,
        FileListInputKind inputKind,
        Action<IReadOnlyList<FileListInputFile>> addFiles)
    {
        // Focusable lets the list take keyboard focus, so its own PreviewKeyDown can see Ctrl+V.
        listView.AllowDrop = true;
        listView.Focusable = true;
        AttachPasteContextMenu(listView, inputKind, addFiles);

        // Copy is set on both enter and over, so the copy effect holds for the whole time file
        // paths are dragged across the list.
        listView.PreviewDragEnter += (_, e) =>
        {
            HandleFileDragPreview(e);
        };

        listView.PreviewDragOver += (_, e) =>
        {
            HandleFileDragPreview(e);
        };

        // A drop without file paths is left unhandled, so other handlers still get it.
        listView.PreviewDrop += (_, e) =>
        {
            if (!TryGetFileDropPaths(e.Data, out var paths))
            {
                return;
            }

            AddShellPaths(paths, inputKind, addFiles);
            e.Effects = DragDropEffects.Copy;
            e.Handled = true;
        };

        // With handledEventsToo, focus is taken even when a child control has already handled the
        // press. Presses inside text inputs or buttons are skipped so those controls keep their
        // own focus behaviour.
        listView.AddHandler(UIElement.PreviewMouseDownEvent, new MouseButtonEventHandler((_, e) =>
        {
            if (e.OriginalSource is DependencyObject source &&
                (IsTextInput(source) || HasAncestor<System.Windows.Controls.Primitives.ButtonBase>(source)))
            {
                return;
            }

            if (!listView.IsKeyboardFocusWithin)
            {
                listView.Focus();
            }
        }), handledEventsToo: true);

        listView.PreviewKeyDown += (_, e) =>
        {
            TryHandleClipboardPaste(e, owner, inputKind, addFiles);
        };

        // This hook catches Ctrl+V when the pointer is over the list but focus is elsewhere. The
        // Handled check in TryHandleClipboardPaste stops one key press from pasting twice when
        // both hooks see it.
        if (owner is UIElement uiElement)
        {
            uiElement.PreviewKeyDown += (_, e) =>
            {
                if (!listView.IsKeyboardFocusWithin && !listView.IsMouseOver)
                {
                    return;
                }

                TryHandleClipboardPaste(e, owner, inputKind, addFiles);
            };
        }
    }

    private static void AttachPasteContextMenu(
        ListView listView,
        FileListInputKind inputKind,
        Action<IReadOnlyList<FileListInputFile>> addFiles)
    {
        // An existing menu is reused, and a separator is added only when it already has items, so
        // Paste comes after them.
        var contextMenu = listView.ContextMenu ?? new ContextMenu();
        if (contextMenu.Items.Count > 0)
        {
            contextMenu.Items.Add(new Separator());
        }

        var pasteMenuItem = new MenuItem
        {
            Header = LocalizationManager.GetString("Common_Paste")
        };
        pasteMenuItem.Click += (_, _) =>
        {
            // The clipboard is read again on click because it may have changed since the menu
            // opened.
            if (!TryGetClipboardPaths(out var paths) ||
                !HasPasteableShellPath(paths, inputKind))
            {
                return;
            }

            AddShellPaths(paths, inputKind, addFiles);
        };

        // Header and enabled state are refreshed on each opening, so the current language and
        // clipboard content are shown.
        contextMenu.Opened += (_, _) =>
        {
            pasteMenuItem.Header = LocalizationManager.GetString("Common_Paste");
            pasteMenuItem.IsEnabled = TryGetClipboardPaths(out var paths) &&
                                      HasPasteableShellPath(paths, inputKind);
        };

        contextMenu.Items.Add(pasteMenuItem);
        listView.ContextMenu = contextMenu;
    }

    /// <summary>
    /// Acts only on an unhandled Ctrl+V that did not come from a text box or password box, so
    /// ordinary text paste keeps working. The mask test also passes with extra modifiers held, for
    /// example Ctrl+Shift+V.
    /// </summary>
    private static void TryHandleClipboardPaste(
        KeyEventArgs e,
        DependencyObject owner,
        FileListInputKind inputKind,
        Action<IReadOnlyList<FileListInputFile>> addFiles)
    {
        if (e.Handled ||
            e.Key != Key.V ||
            (Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control)
        {
            return;
        }

        if (e.OriginalSource is DependencyObject source && IsTextInput(source))
        {
            return;
        }

        if (!TryGetClipboardPaths(out var paths))
        {
            return;
        }

        if (!HasPasteableShellPath(paths, inputKind))
        {
            return;
        }

        // A cancelled dialog still marks the key handled, so the other hook does not ask again.
        // The count shown is the number of clipboard paths, before folders are expanded.
        if (!ConfirmAddClipboardItems(owner, paths.Length))
        {
            e.Handled = true;
            return;
        }

        AddShellPaths(paths, inputKind, addFiles);
        e.Handled = true;
    }

    /// <summary>
    /// Continues page numbering after the existing items, so each new item starts one past all
    /// earlier pages. Example: existing items with 3 and 2 pages give a start of 6, and new files
    /// with 4 and 0 pages start at 6 and 10. Negative counts add nothing.
    /// </summary>
    public static void AppendItems<T>(
        List<T> items,
        IReadOnlyList<FileListInputFile> files,
        Func<FileListInputFile, int, T> createItem) where T : FileItem
    {
        var nextPageNumber = 1;
        foreach (var item in items)
        {
            nextPageNumber += Math.Max(item.PageCount, 0);
        }

        foreach (var file in files)
        {
            var item = createItem(file, nextPageNumber);
            items.Add(item);
            nextPageNumber += Math.Max(file.PageCount, 0);
        }
    }

    /// <summary>
    /// Marks the event only when file paths are present; any other drag data keeps its default
    /// effect.
    /// </summary>
    private static void HandleFileDragPreview(System.Windows.DragEventArgs e)
    {
        if (!TryGetFileDropPaths(e.Data, out _))
        {
            return;
        }

        e.Effects = DragDropEffects.Copy;
        e.Handled = true;
    }

    private static void AddShellPaths(
        IEnumerable<string> paths,
        FileListInputKind inputKind,
        Action<IReadOnlyList<FileListInputFile>> addFiles)
    {
        var files = CollectFiles(paths, inputKind);
        // The callback is never called with an empty list.
        if (files.Count == 0)
        {
            return;
        }

        addFiles(files);
    }

    /// <summary>
    /// A path that is neither an existing file nor an existing folder is skipped. Order follows the
    /// input paths, with each folder's files placed where the folder appeared.
    /// </summary>
    internal static List<FileListInputFile> CollectFiles(
        IEnumerable<string> paths,
        FileListInputKind inputKind)
    {
        var files = new List<FileListInputFile>();
        foreach (var path in paths)
        {
            if (File.Exists(path))
            {
                AddFile(files, path, inputKind, allowInvalidFile: true);
            }
            else if (Directory.Exists(path))
            {
                AddDirectory(files, path, inputKind);
            }
        }

        return files;
    }

    /// <summary>
    /// Only the folder's own files are taken; subfolders are not searched. A folder that cannot be
    /// listed adds nothing.
    /// </summary>
    private static void AddDirectory(
        List<FileListInputFile> files,
        string folder,
        FileListInputKind inputKind)
    {
        string[] directFileNames;
        try
        {
            directFileNames = Directory.GetFiles(folder);
        }
        catch
        {
            return;
        }

        foreach (var fileName in directFileNames)
        {
            AddFile(files, fileName, inputKind, allowInvalidFile: false);
        }
    }

    private static void AddFile(
        List<FileListInputFile> files,
        string fileName,
        FileListInputKind inputKind,
        bool allowInvalidFile)
    {
        if (!IsAllowedExtension(fileName, inputKind))
        {
            return;
        }

        // E-books and XPS documents are counted as one page each, so only PDF and image files are
        // opened to count their pages.
        var pageCount = inputKind is FileListInputKind.EpubOnly or FileListInputKind.Xps
            ? 1
            : PdfiumExtendLib.get_file_page_count(fileName, null);

        // A file found inside a folder needs a positive page count. A file named directly is kept
        // with whatever count was returned.
        if (!allowInvalidFile && pageCount <= 0)
        {
            return;
        }

        // If FileInfo cannot be built for the name, the file is skipped without an error.
        FileInfo info;
        try
        {
            info = new FileInfo(fileName);
        }
        catch
        {
            return;
        }

        files.Add(new FileListInputFile
        {
            FileName = fileName,
            PageCount = pageCount,
            UpdateDateTime = info.LastWriteTime,
            FileSize = info.Length
        });
    }

    /// <summary>
    /// A kind without an arm gives false. Pdf and EPub reach their arms through the aliases.
    /// </summary>
    internal static bool IsAllowedExtension(string fileName, FileListInputKind inputKind)
    {
        var extension = Path.GetExtension(fileName);
        return inputKind switch
        {
            FileListInputKind.EpubOnly => extension.Equals(".epub", StringComparison.OrdinalIgnoreCase),
            FileListInputKind.Xps => extension.Equals(".xps", StringComparison.OrdinalIgnoreCase),
            FileListInputKind.PdfOnly => PdfExtensions.Contains(extension),
            FileListInputKind.ImagesOnly => ImageExtensions.Contains(extension),
            FileListInputKind.PdfAndImages => PdfExtensions.Contains(extension) || ImageExtensions.Contains(extension),
            _ => false
        };
    }

    /// <summary>
    /// Decides only whether paste is offered or acted on. It returns true at the first allowed
    /// file, or at the first folder holding one, without counting pages. A paste can therefore
    /// still collect no files.
    /// </summary>
    private static bool HasPasteableShellPath(
        IEnumerable<string> paths,
        FileListInputKind inputKind)
    {
        foreach (var path in paths)
        {
            if (File.Exists(path) && IsAllowedExtension(path, inputKind))
            {
                return true;
            }

            if (Directory.Exists(path) && DirectoryHasAllowedFile(path, inputKind))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// EnumerateFiles lets the search stop at the first match instead of listing the whole folder.
    /// An access error counts as no match.
    /// </summary>
    private static bool DirectoryHasAllowedFile(string folder, FileListInputKind inputKind)
    {
        try
        {
            foreach (var fileName in Directory.EnumerateFiles(folder))
            {
                if (IsAllowedExtension(fileName, inputKind))
                {
                    return true;
                }
            }
        }
        catch
        {
            return false;
        }

        return false;
    }

    /// <summary>
    /// Blank entries are dropped, so a drop holding only blanks counts as no file drop.
    /// </summary>
    private static bool TryGetFileDropPaths(IDataObject dataObject, out string[] paths)
    {
        paths = Array.Empty<string>();
        if (!dataObject.GetDataPresent(DataFormats.FileDrop) ||
            dataObject.GetData(DataFormats.FileDrop) is not string[] droppedPaths)
        {
            return false;
        }

        paths = droppedPaths
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .ToArray();
        return paths.Length > 0;
    }

    /// <summary>
    /// Clipboard calls can throw while another process holds the clipboard, so any failure reads as
    /// no paths.
    /// </summary>
    private static bool TryGetClipboardPaths(out string[] paths)
    {
        paths = Array.Empty<string>();
        try
        {
            if (!Clipboard.ContainsFileDropList())
            {
                return false;
            }

            var clipboardPaths = Clipboard.GetFileDropList();
            paths = clipboardPaths
                .Cast<string>()
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .ToArray();
            return paths.Length > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// OK is the default button, so Enter confirms. The dialog is owned by the window that contains
    /// owner.
    /// </summary>
    private static bool ConfirmAddClipboardItems(DependencyObject owner, int pathCount)
    {
        var message = LocalizationManager.Format("Common_AddClipboardItemsConfirm", pathCount);
        var result = MessageBox.Show(
            Window.GetWindow(owner),
            message,
            "QuaroTro",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Question,
            MessageBoxResult.OK);

        return result == MessageBoxResult.OK;
    }

    /// <summary>
    /// Walks up visual or logical parents, so a press on an inner part of a TextBox still counts as
    /// text input.
    /// </summary>
    private static bool IsTextInput(DependencyObject source)
    {
        for (var current = source; current is not null; current = GetParent(current))
        {
            if (current is System.Windows.Controls.Primitives.TextBoxBase || current is PasswordBox)
            {
                return true;
            }
        }

        return false;
    }

    private static bool HasAncestor<T>(DependencyObject source) where T : DependencyObject
    {
        for (var current = source; current is not null; current = GetParent(current))
        {
            if (current is T)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The visual parent is used first. Other framework elements fall back to their logical parent,
    /// and anything else ends the walk.
    /// </summary>
    private static DependencyObject? GetParent(DependencyObject source)
    {
        if (source is System.Windows.Media.Visual || source is System.Windows.Media.Media3D.Visual3D)
        {
            return System.Windows.Media.VisualTreeHelper.GetParent(source);
        }

        if (source is FrameworkElement frameworkElement)
        {
            return frameworkElement.Parent;
        }

        if (source is FrameworkContentElement frameworkContentElement)
        {
            return frameworkContentElement.Parent;
        }

        return null;
    }
}
