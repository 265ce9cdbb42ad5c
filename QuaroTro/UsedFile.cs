/*
 * Holds one opened source file: a read-only stream that other readers may share, and optionally a
 * native PDF handle set from outside. DisposeFile releases both.
 */
using System;
using System.IO;

namespace QuaroTro
{
    // 缓存的一些数据，这个对象里面的东西一定是占用内存的
    internal class UsedFile
    {
        public FileStream stream;   // 非 PDF 图片类型文件

        public IntPtr  PDFDoc { get; set; } = IntPtr.Zero;     // 底层 PDF 库缓存的 PDF 文件，从 PDFium 中得到

        public UsedFile(string file_name)
        {
            FileName = file_name;
            // The file is opened in the constructor, so a missing or locked file throws here.
            this.stream = new FileStream(FileName,
                    FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        /// <summary>
        /// Fields are reset after release, so calling this twice does nothing the second time.
        /// </summary>
        public void DisposeFile()
        {
            if (this.stream != null)
            {
                this.stream.Dispose();
                this.stream = null;
            }
            if(this.PDFDoc != IntPtr.Zero)
            {
                PdfiumExtendLib.pdf_close(this.PDFDoc);
                this.PDFDoc = IntPtr.Zero;
            }
        }

        public string FileName { get; private set; }    // 记录打开的是什么文件

        /// <summary>
        /// Set from outside; the constructor does not fill it in.
        /// </summary>
        public int PageCount { get; set; }              // 这个文件包含多少页码
    }
}
