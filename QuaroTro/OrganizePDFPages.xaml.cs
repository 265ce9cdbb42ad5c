/*
 * Describes one page thumbnail and the opened files it is drawn from. Each PageItem points into a
 * shared UsedFile list by file index and zero-based page index. When that file has a Pdfium
 * document handle, the page is rendered natively into a Bgr32 bitmap; otherwise the file's stream
 * is decoded as an image and the chosen frame is returned, turned upright from its EXIF
 * orientation when it is a JPEG. UsedFile owns the read-only stream and the document handle, and
 * DisposeFile releases both. The item's one-based list position and its rotation angle serve as
 * bound properties.
 */
using Microsoft.Win32;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls.Primitives;
using System;
using System.Collections.Generic;

namespace QuaroTro
{
    internal class PageItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        public void OnPropertyChanged(string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// Index into the shared UsedFile list; the page index below is zero-based within that
        /// file, so a value at or beyond the frame count yields no image.
        /// </summary>
        internal int _file_index;
        internal int _page_in_file_index;
        List < UsedFile > _usedFileList;
        OrganizePDFPages theRootControl;
        IList<PageItem> _collection;

        public PageItem(List<UsedFile> usedFileList, int file_index, int page_in_file_index, OrganizePDFPages rootControl)
        {
            _usedFileList = usedFileList;
            _file_index = file_index;
            _page_in_file_index = page_in_file_index;
            RotateAngel = 0.0;
            theRootControl = rootControl;
        }
        /// <summary>
        /// Until a collection is set, ItemIndex reports -1.
        /// </summary>
        public void SetCollection(IList<PageItem> collection)
        {
            _collection = collection;
        }
        public int ItemIndex
        {
            get
            {   
                if (_collection != null)
                {
                    // One-based position: the third item returns 3, and an item missing from the
                    // collection gets IndexOf's -1 and so returns 0.
                    return _collection.IndexOf(this) + 1;
                }
                return -1;
            }
            
        }

        public BitmapScalingMode ScalingMode
        {
            get
            {
                // PDF-rendered pages are scaled linearly, and decoded images use the high-quality
                // mode.
                if (_usedFileList[_file_index].PDFDoc != IntPtr.Zero)
                {
                    return BitmapScalingMode.Linear;
                }
                else
                {
                    return BitmapScalingMode.HighQuality;
                }
            }
        }

        /// <summary>
        /// Maps EXIF orientation values 2 to 8 to a mirror, a rotation, or, for 5 and 7, a
        /// 90-degree rotation followed by a mirror; the caller must screen out 1, which throws.
        /// </summary>
        static BitmapSource rotate_and_flip(BitmapSource src, ushort u_oriention)
        {
            if (u_oriention == 1u)
            {
                throw new ArgumentException("u_oriention can't be value 1");
            }

            TransformedBitmap tb = new TransformedBitmap();
            // Transform and Source may only be set between BeginInit and EndInit, so every branch
            // assigns them before the single EndInit below.
            tb.BeginInit();

            switch (u_oriention)
            {
                case 2:
                    {
                        ScaleTransform st = new ScaleTransform(-1, 1);
                        tb.Transform = st;
                        tb.Source = src;
                        break;
                    }
                case 3:
                    {
                        RotateTransform rt = new RotateTransform(180);
                        tb.Transform = rt;
                        tb.Source = src;
                        break;
                    }
                case 4:
                    {
                        ScaleTransform st = new ScaleTransform(1, -1);
                        tb.Transform = st;
                        tb.Source = src;
                        break;
                    }
                case 5:
                    {
                        // The inner rotated bitmap is fully initialized before it becomes the
                        // source of the outer mirrored one.
                        TransformedBitmap r90 = new TransformedBitmap();
                        r90.BeginInit();
                        r90.Source = src;
                        RotateTransform rt = new RotateTransform(90);
                        r90.Transform = rt;
                        r90.EndInit();

                        ScaleTransform st = new ScaleTransform(-1, 1);
                        tb.Transform = st;
                        tb.Source = r90;
                        break;
                    }
                case 6:
                    {
                        RotateTransform rt = new RotateTransform(90);
                        tb.Transform = rt;
                        tb.Source = src;
                        break;
                    }
                case 7:
                    {
                        TransformedBitmap r90 = new TransformedBitmap();
                        r90.BeginInit();
                        r90.Source = src;
                        RotateTransform rt = new RotateTransform(90);
                        r90.Transform = rt;
                        r90.EndInit();
                        ScaleTransform st = new ScaleTransform(1, -1);
                        tb.Transform = st;
                        tb.Source = r90;
                        break;
                    }
                case 8:
                    {
                        RotateTransform rt = new RotateTransform(270);
                        tb.Transform = rt;
                        tb.Source = src;
                        break;
                    }
                default:
                    {
                        // 0 or above 8 is no EXIF orientation, so the image is kept as it is.
                        tb.Source = src;
                        break;
                    }
            }

            tb.EndInit();
            return tb;
        }
        public BitmapSource pageBitmapSource
        {
            get
            {
                if (_usedFileList[_file_index].PDFDoc != IntPtr.Zero)
                {
                    IntPtr bitmap_pointer = IntPtr.Zero;

                    // The size argument grows with the item height: a PageItemHeight of 200 gives
                    // 2 * (200 - 43) = 314.
                    bitmap_pointer = PdfiumExtendLib.create_pdf_page_bitmap(_usedFileList[_file_index].PDFDoc, (uint)_page_in_file_index, (uint)(2 * (theRootControl.PageItemHeight - 43)));
                    if (bitmap_pointer != IntPtr.Zero)
                    {
                        int width = (int)PdfiumExtendLib.get_page_bitmap_width(bitmap_pointer);
                        int height = (int)PdfiumExtendLib.get_page_bitmap_height(bitmap_pointer);
                        int stride = (int)PdfiumExtendLib.get_page_bitmap_stride(bitmap_pointer);
                        // The pixel buffer spans height times stride bytes; for example, 314 rows
                        // with a stride of 400 give 125600 bytes.
                        int cbufSize = height * stride;
                        IntPtr scan0 = PdfiumExtendLib.get_page_bitmap_buffer(bitmap_pointer);
                        BitmapSource bitmap_source = BitmapSource.Create(width, height, 96, 96, System.Windows.Media.PixelFormats.Bgr32, null, scan0, cbufSize, stride);
                        PdfiumExtendLib.release_pdf_page_bitmap(bitmap_pointer);
                        return bitmap_source;
                    }
                    // A null native bitmap yields no thumbnail rather than an exception.
                    return null;
                }

                // Image files are decoded from the open shared stream, with each frame treated as
                // one page.
                BitmapDecoder bitmap_decorder = BitmapDecoder.Create(_usedFileList[_file_index].stream, BitmapCreateOptions.None, BitmapCacheOption.Default);
                int image_count = bitmap_decorder.Frames.Count;
                if (_page_in_file_index >= image_count)
                {
                    return null;
                }

                var frame = bitmap_decorder.Frames[_page_in_file_index];
                BitmapMetadata metadata = (BitmapMetadata)frame.Metadata;
                // Formats such as BMP expose no metadata, and are no JPEG.
                bool isJpg = metadata?.Format == "jpg";
                if (isJpg)
                {
                    // Reads EXIF tag 274, the orientation, from the JPEG's APP1 block; a missing
                    // tag leaves 1, meaning no change.
                    object? o_oriention = metadata.GetQuery("/app1/ifd/{ushort=274}");
                    ushort u_oriention = 1;
                    if (o_oriention != null)
                    {
                        // Only ushort or int values are taken; any other type also leaves 1, and
                        // the frame is returned as it is.
                        if (o_oriention is ushort us || o_oriention is int)
                        {
                            u_oriention = Convert.ToUInt16(o_oriention);
                        }
                    }
                    // This check must stay, since rotate_and_flip throws on 1.
                    if(u_oriention != 1)
                    {
                        return rotate_and_flip(frame, u_oriention);
                    }
                }

                return frame;
            }
        }

        private double _rotateAngel;
        public double RotateAngel
        {
            get => _rotateAngel;
            set
            {
                _rotateAngel = value;
                // Raising the event with no name tells WPF that all of the item's properties
                // changed, so every binding on it refreshes.
                OnPropertyChanged();
            }
        }
    }
    internal class UsedFile
    {
        public FileStream? stream;
        /// <summary>
        /// Stays zero for image files; a nonzero handle makes PageItem render through Pdfium, and
        /// DisposeFile closes it.
        /// </summary>
        public IntPtr PDFDoc { get; set; } = IntPtr.Zero;
        public UsedFile(string file_name)
        {
            FileName = file_name;
            // FileMode.Open throws if the file is missing, and FileShare.Read lets others read the
            // file while it stays open.
            stream = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.Read);
        }
        /// <summary>
        /// Each resource is reset after release, so a second call does nothing.
        /// </summary>
        public void DisposeFile()
        {
            if (stream != null)
            {
                stream.Dispose();
                stream = null;
            }

            if (PDFDoc != IntPtr.Zero)
            {
                PdfiumExtendLib.pdf_close(PDFDoc);
                PDFDoc = IntPtr.Zero;
            }
        }

        public string FileName { get; private set; }

        public int PageCount { get; set; }

    }
}
