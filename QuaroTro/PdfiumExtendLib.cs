using System;
using System.Runtime.InteropServices;

namespace QuaroTro
{
    /// <summary>
    /// Functions of the native PDFium extension library that ships next to the executable
    /// (App.Init puts that folder on the DLL search path before init_pdf_extend). The library is
    /// not built here; these declarations follow the way the app calls it. The app passes a null
    /// or empty password, and 0-based page numbers.
    /// </summary>
    internal static class PdfiumExtendLib
    {
        private const string LibraryName = "PdfiumExtendLib";

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void init_pdf_extend();

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void uninit_pdf_extend();

        /// <summary>
        /// Number of pages of a PDF or image file; zero or less when the file cannot be read.
        /// </summary>
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern int get_file_page_count(string file_name, string? password);

        /// <summary>
        /// Releases a document handle the library opened (UsedFile.PDFDoc).
        /// </summary>
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void pdf_close(IntPtr pdf_doc);

        /// <summary>
        /// Converts src_file_list[i] into the PDF obj_file_list[i], for src_file_count files. The app
        /// always passes 1, 0 and true for mode, option and flag. Returns 0 on success, otherwise
        /// an error code.
        /// </summary>
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern int images_to_pdfs(string[] src_file_list, uint src_file_count, string[] obj_file_list,
            uint mode, int option, bool flag, ref int error);

        /// <summary>
        /// Splits pages start_page..end_page of the file after each of split_pages into out_folder; split_count receives the number of files written.
        /// Returns 0 on success, otherwise an error code.
        /// </summary>
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern int pdf_split(string file_name, string? password, uint start_page, uint end_page,
            uint[] split_pages, uint split_page_count, string out_folder, ref int split_count);

        /// <summary>
        /// Splits pages start_page..end_page of the file into files of pages_per_file pages each in
        /// out_folder; split_count receives the number of files written. Returns 0 on success,
        /// otherwise an error code.
        /// </summary>
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern int pdf_split_fix(string file_name, string? password, uint start_page, uint end_page,
            uint pages_per_file, string out_folder, ref int split_count);

        /// <summary>
        /// Renders page_count pages from start_page on as images named after out_path, at the
        /// quality and in the format the PDFToImages view offers; number_of_files receives the
        /// number of images written. Returns 0 on success, otherwise an error code.
        /// </summary>
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern int pdf_to_image(string file_name, string? password, uint start_page, uint page_count,
            string out_path, uint image_quality, uint image_format, ref int number_of_files);

        /// <summary>
        /// 1 when pages start_page..end_page of the PDF hold no text and need recognition.
        /// </summary>
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern int is_need_ocr(string file_name, uint start_page, uint end_page);
    }
}
