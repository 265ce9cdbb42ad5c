/*
 * Represents one page in the page list. It points into a shared list of opened files by file index
 * and page-in-file index, and produces its picture on each read of pageBitmapSource. A file whose
 * native PDFDoc handle is set is rendered through the native PDF library, and any other file is
 * decoded as an image from the UsedFile's stream, with JPEG EXIF orientation applied. Its 1-based
 * position is computed from the collection it is given, and RotateAngel raises a change for all
 * properties.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Collections;

namespace QuaroTro
{
    /// <summary>
    /// PageList 中，每一个元素为 Page 对象，它的类型就是 PageItem
    /// </summary>
    internal class PageItem : INotifyPropertyChanged
    {
        #region private members

        /// <summary>
        /// Index into _usedFileList, which every PageItem of the control shares.
        /// </summary>
        internal int _file_index;
        internal int _page_in_file_index;      // 这个项目，在源数据文件中的顺序
        List<UsedFile> _usedFileList;      // 装载了所有的 PDF 文件
        /// <summary>
        /// Read for PageItemHeight, which sets the render size of PDF pages.
        /// </summary>
        OrganizePDFPages theRootControl;

        #endregion

        #region INotifyPropertyChanged members : 管理每一个元素的增、删、改、查动作

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// With no name passed, the null name tells WPF that every property changed, so bound
        /// pictures are read again too.
        /// </summary>
        public void OnPropertyChanged(string name = null)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        public PageItem(List<UsedFile> usedFileList, int file_index, int page_in_file_index,
            OrganizePDFPages rootControl)
        {
            this._usedFileList = usedFileList;
            this._file_index = file_index;
            this._page_in_file_index = page_in_file_index;
            // Raised before any handler is attached, so it only sets the field.
            RotateAngel = 0;
            theRootControl = rootControl;
        }


        private IList<PageItem> _collection;
        /// <summary>
        /// Must be called before ItemIndex gives a real position; until then ItemIndex is -1.
        /// </summary>
        public void SetCollection(IList<PageItem> collection)
        {
            _collection = collection;
        }

        // 顺序是动态变化的，从 1 开始，所以不能用构造函数确定，缺省是 -1，含意是未初始化
        public int ItemIndex
        {
            get
            {
                if (_collection != null)
                {
                    // Linear search on each read, converted to 1-based. If the item is not in the
                    // collection, IndexOf gives -1 and this returns 0.
                    return _collection.IndexOf(this) + 1;
                }
                return -1;
            }
        }
        #endregion

        #region contents and propeties
        // 一行，一个 PageItem 对象

        /// <summary>
        /// PDF 文件，图片要求的伸缩方式是不同的
        /// </summary>
        public BitmapScalingMode ScalingMode
        {
            get
            {
                // Linear is used for rendered PDF pages and Fant for image files.
                if(_usedFileList[_file_index].PDFDoc != System.IntPtr.Zero)
                {
                    return BitmapScalingMode.Linear;
                }
                else
                {
                    return BitmapScalingMode.Fant;
                }
            }
        }

        /// <summary>
        /// Maps EXIF orientation 2 to 8 to one TransformedBitmap. For 5 and 7, a 90° rotation is
        /// nested inside a flip. Value 1 is rejected, so callers must return the frame unchanged
        /// for it. Any other value leaves the image untransformed.
        /// </summary>
        private static BitmapSource rotate_and_flip(BitmapSource src, UInt16 u_oriention)
        {
            if (u_oriention == 1)
            {
                throw new ArgumentException("u_oriention can't be value 1");
            }
            // Transform and Source are set between BeginInit and EndInit, and each case assigns
            // them inside that window.
            var bitmap_1 = new TransformedBitmap();
            bitmap_1.BeginInit();
            switch (u_oriention)
            {
                case 2:
                    {
                        // 水平翻转
                        var ta = new ScaleTransform(-1, 1);
                        bitmap_1.Transform = ta;
                        bitmap_1.Source = src; ;
                    }
                    break;
                case 3:
                    {
                        // 旋转 180 度
                        var ta = new RotateTransform(180);
                        bitmap_1.Transform = ta;
                        bitmap_1.Source = src; ;
                    }
                    break;
                case 4:
                    {
                        // 垂直翻转
                        var ta = new ScaleTransform(1, -1);
                        bitmap_1.Transform = ta;
                        bitmap_1.Source = src; ;
                    }
                    break;
                case 5:
                    {
                        // 先旋转 90 度
                        var bitmap_2 = new TransformedBitmap();
                        // The inner bitmap is completed with EndInit before it becomes the outer
                        // bitmap's source.
                        bitmap_2.BeginInit();
                        bitmap_2.Source = src;
                        var ta_r = new RotateTransform(90);
                        bitmap_2.Transform = ta_r;
                        bitmap_2.EndInit();

                        // 再水平翻转
                        var ta_flip = new ScaleTransform(-1, 1);
                        bitmap_1.Transform = ta_flip;
                        bitmap_1.Source = bitmap_2;
                    }
                    break;
                case 6:
                    {
                        // 旋转 90 度
                        var ta = new RotateTransform(90);
                        bitmap_1.Transform = ta;
                        bitmap_1.Source = src; ;
                    }
                    break;
                case 7:
                    {
                        // 先旋转 90 度
                        var bitmap_2 = new TransformedBitmap();
                        bitmap_2.BeginInit();
                        bitmap_2.Source = src;
                        var ta_r = new RotateTransform(90);
                        bitmap_2.Transform = ta_r;
                        bitmap_2.EndInit();

                        // 再垂直翻转
                        var ta_flip = new ScaleTransform(1, -1);
                        bitmap_1.Transform = ta_flip;
                        bitmap_1.Source = bitmap_2;
                    }
                    break;
                case 8:
                    {
                        // 旋转 270 度 == -90 度
                        var ta = new RotateTransform(270);
                        bitmap_1.Transform = ta;
                        bitmap_1.Source = src; ;
                    }
                    break;
                default:
                    {
                        // 0 or above 8 is no EXIF orientation, so the image is kept as it is.
                        bitmap_1.Source = src;
                    }
                    break;
            }
            bitmap_1.EndInit();

            return bitmap_1;
        }
        /// <summary>
        /// Computed anew on every read, with no caching. PDF pages are rendered by the native
        /// library, and image files are decoded again from the shared stream each time.
        /// </summary>
        public BitmapSource pageBitmapSource
        {
            get
            {
                if (_usedFileList[_file_index].PDFDoc != System.IntPtr.Zero)
                {
                    // 显示的是 PDF 文件，利用底层函数获得 PDF 页面的图片数据
                    IntPtr hPDFBitmap = IntPtr.Zero;
                    // The requested size is twice the row height minus 43. For example, a
                    // PageItemHeight of 243 asks for 400.
                    hPDFBitmap = PdfiumExtendLib.create_pdf_page_bitmap(_usedFileList[_file_index].PDFDoc,
                        (UInt32)_page_in_file_index, (UInt32)(2 * (theRootControl.PageItemHeight - 43)));
                    // A failed render gives no picture rather than an exception.
                    if (hPDFBitmap == System.IntPtr.Zero)
                    {
                        return null;
                    }
                    UInt32 width = PdfiumExtendLib.get_page_bitmap_width(hPDFBitmap);
                    UInt32 height = PdfiumExtendLib.get_page_bitmap_height(hPDFBitmap);
                    UInt32 stride = PdfiumExtendLib.get_page_bitmap_stride(hPDFBitmap);
                    // Total byte count of the native pixel buffer. For example, 400 rows at a
                    // stride of 1200 give 480000 bytes.
                    UInt32 buffer_len = height * stride;
                    // 一定要用 Bgr32 模式，其他的模式是不行的，RGB 不是三字节模式，里面会有冗余
                    IntPtr pPDFBitmapBuffer = PdfiumExtendLib.get_page_bitmap_buffer(hPDFBitmap);
                    var pageBitmapSource = BitmapSource.Create((int)width, (int)height, 96, 96,
                        System.Windows.Media.PixelFormats.Bgr32, null, pPDFBitmapBuffer, (int)buffer_len, (int)stride);
                    // The native bitmap is released right after BitmapSource.Create and before the
                    // source is returned.
                    PdfiumExtendLib.release_pdf_page_bitmap(hPDFBitmap);

                    return pageBitmapSource;
                }
                else
                {
                    // 显示的是图片
                    var decoder = BitmapDecoder.Create(_usedFileList[_file_index].stream, BitmapCreateOptions.None, BitmapCacheOption.Default);
                    int image_count = decoder.Frames.Count;
                    // A page index past the last frame gives null instead of throwing.
                    if (_page_in_file_index >= image_count)
                    {
                        return null;
                    }

                    BitmapFrame bitmapSource = decoder.Frames[_page_in_file_index];
                    var info = (BitmapMetadata)bitmapSource.Metadata;

                    // Formats such as BMP expose no metadata, and are no JPEG.
                    bool isJpg = (info?.Format == "jpg");
                    if (isJpg)
                    {
                        // 只有 jpg 的 EXIF 才能保存方向信息, ORIENTATION, tag 0x0112
                        // 方向信息：2（y轴翻转）,3（旋转180度）,4（x轴翻转）,6（旋转90度）,5（x轴翻转+旋转90度）,7（y轴翻转+旋转90度）,8（旋转270度）
                        object o_oriention = info.GetQuery("/app1/ifd/{ushort=274}");
                        UInt16 u_oriention = 1;
                        if (o_oriention != null)
                        {
                            // Only UInt16 or Int32 values are converted; any other type keeps
                            // orientation 1, meaning no change.
                            if (o_oriention is UInt16 || o_oriention is Int32)
                            {
                                u_oriention = Convert.ToUInt16(o_oriention);
                            }
                        }
                        if (u_oriention == 1)
                        {
                            return bitmapSource;
                        }
                        else
                        {
                            return rotate_and_flip(bitmapSource, u_oriention);
                        }
                    }
                    else
                    {
                        return bitmapSource;
                    }
                }
            }
        }

        private double _rotateAngel;
        public double RotateAngel
        {
            get { return _rotateAngel; }
            // Setting this raises a change for all properties, so bound controls also re-read
            // pageBitmapSource.
            set { _rotateAngel = value; OnPropertyChanged(); }
        }
        #endregion
    }
}
