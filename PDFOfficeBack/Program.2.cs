/*
 * Command-line tool that licenses the Aspose libraries, then dispatches on its first argument. It
 * converts between PDF and Word, Excel, PowerPoint, EPUB and HTML, shrinks a PDF, or adds or
 * strips watermarks. Main reads the command, source path and target path, plus optional
 * page-range, level or opacity arguments, validates them and calls one static helper per command.
 * Each conversion from PDF, and EPubToPDF, first loads an Aspose.Pdf Document and trims it in
 * memory with SelectPageFromPdfDocument before saving, while the Office-to-PDF commands ignore the
 * range. Helpers throw on failure, and Main turns any exception into an "Error:" line and exit
 * code -1, returning 0 on success.
 */
using System;
using System.IO;
using System.Text;
using System.Drawing;
using System.Linq;
using System.Drawing.Imaging;
using Aspose.Pdf;
using System.Runtime.InteropServices;
using Image = System.Drawing.Image;
using System.Security.Cryptography;

namespace PDFOfficeBack
{
    class Program
    {
        /// <summary>
        /// Hands the same license string to the PDF, Words, Cells and Slides libraries. Main calls
        /// this first, so every later load and save in the process runs after licensing.
        /// </summary>
        public static void SetLicenseUsingEmbeddedResource()
        {
            //3.设置Aspose.Pdf许可证
            Aspose.Pdf.License aspose_pdf_license = new Aspose.Pdf.License();
            aspose_pdf_license.SetLicense("Aspose.Total.lic");

            //3.设置Aspose.Words许可证
            Aspose.Words.License aspose_words_license = new Aspose.Words.License();
            aspose_words_license.SetLicense("Aspose.Total.lic");

            //3.设置Aspose.Cells许可证
            Aspose.Cells.License aspose_cells_license = new Aspose.Cells.License();
            aspose_cells_license.SetLicense("Aspose.Total.lic");

            //3.设置Aspose.Slides许可证
            Aspose.Slides.License aspose_slides_license = new Aspose.Slides.License();
            aspose_slides_license.SetLicense("Aspose.Total.lic");

        }
        /// <summary>
        /// 获取pdf文档的指定页
        /// </summary>
        /// <param name="document"></param>
        /// <param name="nStartIndex"></param>
        /// <param name="nEndIndex"></param>
        public static void SelectPageFromPdfDocument(Document document, int nStartIndex, int nEndIndex)
        {
            // An end index of -1 from Main means through the last page. An out-of-range or
            // reversed range leaves the document untouched.
            if (nEndIndex == -1)
            {
                nEndIndex = document.Pages.Count;
            }
            // Aspose page numbers are 1-based, so valid indexes run from 1 to Count. Example: a
            // 10-page file with start 3 and end -1 gets end 10 and passes the check.
            if (nStartIndex < 1 || nStartIndex > document.Pages.Count || nEndIndex < 1 || nEndIndex > document.Pages.Count || nStartIndex > nEndIndex)
            {
                return;
            }

            //删除后页
            for (int i = document.Pages.Count; i > nEndIndex; i--)
            {
                // The tail goes first, from the last page down to nEndIndex+1, while the requested
                // numbers still refer to the original pages. With 10 pages and end 7 this deletes
                // pages 10, 9 and 8.
                document.Pages.Delete(i);
            }
            //删除前页
            for (int i = 1; i < nStartIndex; i++)
            {
                // Each deletion of page 1 shifts the rest down, so deleting index 1 nStartIndex-1
                // times drops the leading pages. Continuing the example, start 3 deletes twice and
                // original pages 3..7 remain as pages 1..5.
                document.Pages.Delete(1);
            }
        }
        /// <summary>
        /// 将PDF文档转换到word
        /// </summary>
        /// <param name="srcFile">pdf文件路径</param>
        /// <param name="desFile">word文件目的路径</param>
        /// <returns></returns>
        public static void PDFToDOCX(string srcFile, int nStartIndex, int nEndIndex, string desFile, bool easy2edit)
        {
            // The document is opened with an empty password string and trimmed to the range before
            // any save option is set.
            Document document = new Document(srcFile, "");
            SelectPageFromPdfDocument(document, nStartIndex, nEndIndex);
            DocSaveOptions saveOptions = new DocSaveOptions();
            saveOptions.Format = DocSaveOptions.DocFormat.DocX;
            saveOptions.RecognizeBullets = true; //识别项目符号
            saveOptions.RelativeHorizontalProximity = 2.5f;//空白文本框行距长度，可根据情况适当调整
            // Only the PDFToDOCX command passes true. PDFToDOCXNoEdit leaves Mode at whatever
            // default DocSaveOptions has.
            if (easy2edit)
            {
                saveOptions.Mode = DocSaveOptions.RecognitionMode.Flow;//保存选项调整为此项后，较好地识别了原文档布局
            }


            // If the first save throws, it is retried once with the other recognition mode: Flow
            // switches to Textbox, and any other mode switches to Flow. A second failure
            // propagates to Main's catch.
            try
            {
                document.Save(desFile, saveOptions);
            }
            catch (Exception)
            {
                if (saveOptions.Mode == DocSaveOptions.RecognitionMode.Flow)
                {
                    saveOptions.Mode = DocSaveOptions.RecognitionMode.Textbox;
                }
                else
                {
                    saveOptions.Mode = DocSaveOptions.RecognitionMode.Flow;
                }
                document.Save(desFile, saveOptions);
            }

        }

        /// <summary>
        /// PDF 转换为 Excel
        /// </summary>
        /// <param name="desFile"></param>
        /// <param name="bSinglePage">把文件内容推导到一个工作表之中保存</param>
        public static void PDFtoXLSX(string srcFile, int nStartIndex, int nEndIndex, string desFile, bool bSinglePage)
        {
            string strPassword = "";
            Document document = new Document(srcFile, strPassword); // 打开 PDF 文档实例。 
            SelectPageFromPdfDocument(document, nStartIndex, nEndIndex);
            // The PDFtoXLSX command passes bSinglePage true, which asks for as few worksheets as
            // possible. PDFtoXLSXMultiPage passes false.
            ExcelSaveOptions excelSave = new ExcelSaveOptions();
            excelSave.Format = ExcelSaveOptions.ExcelFormat.XLSX;
            excelSave.MinimizeTheNumberOfWorksheets = bSinglePage; // 输出文件
            excelSave.ConversionEngine = ExcelSaveOptions.ConversionEngines.NewEngine;

            document.Save(desFile, excelSave);

        }

        /// <summary>
        /// PDF文件转换为 ppt文件
        /// </summary>
        /// <param name="srcFile">pdf文件路径</param>
        /// <param name="desFile">ppt文件路径</param>
        /// <returns></returns>
        public static void PDFToPPTX(string srcFile, int nStartIndex, int nEndIndex, string desFile)
        {
            Document document = new Document(srcFile, "");
            SelectPageFromPdfDocument(document, nStartIndex, nEndIndex);
            // Default PPTX options are used, so the trimmed page range is the only change from a
            // plain save.
            PptxSaveOptions saveOptions = new PptxSaveOptions();
            // Save the PDF document
            document.Save(desFile, saveOptions);

        }

        /// <summary>
        /// PDF文件转换为 EPub文件
        /// </summary>
        /// <param name="srcFile">pdf文件路径</param>
        /// <param name="desFile">epub文件路径</param>
        /// <returns></returns>
        public static void PDFToEPub(string srcFile, int nStartIndex, int nEndIndex, string desFile)
        {
            Document document = new Document(srcFile, "");
            SelectPageFromPdfDocument(document, nStartIndex, nEndIndex);
            EpubSaveOptions saveOptions = new EpubSaveOptions();
            saveOptions.ContentRecognitionMode = EpubSaveOptions.RecognitionMode.Flow;
            // Fixed placeholder title, author and subject are written into the document before the
            // EPUB is produced.
            document.Info.Title = "title";
            document.Info.Author = "author";
            document.Info.Subject = "subject";

            // Save the PDF document
            document.Save(desFile, saveOptions);

            // Output under 10 KB (1024 * 10 = 10240 bytes) after the Flow save is taken as a poor
            // result. The file is deleted and saved again in Fixed mode from the same in-memory
            // document, while larger output is kept as is.
            FileInfo file = new FileInfo(desFile);
            if (file.Length < 1024 * 10)
            {
                File.Delete(desFile);
                saveOptions.ContentRecognitionMode = EpubSaveOptions.RecognitionMode.Fixed;
                document.Save(desFile, saveOptions);
            }

        }

        public static void PDFToHtml(string srcFile, int nStartIndex, int nEndIndex, string desFile)
        {
            Document document = new Document(srcFile, "");
            SelectPageFromPdfDocument(document, nStartIndex, nEndIndex);
            // HTML is written through the plain SaveFormat overload with no extra options.
            document.Save(desFile, SaveFormat.Html);
        }

        /// <summary>
        /// 尝试使用Office转换文件
        /// </summary>
        /// <param name="srcFilePath"></param>
        /// <param name="desFilePath"></param>
        /// <returns></returns>
        public static bool convertUseOffice(string srcFilePath, string desFilePath)
        {
            Microsoft.Office.Interop.Word.Document document = null;
            // Type.Missing fills every optional COM parameter that should keep Word's default.
            object missing = System.Type.Missing;
            try
            {
                //如果不使用CreateInstance方法，会报错：System.Runtime.InteropServices.COMException”类型的异常在 Unknown Module 中发生
                //在Marshal.GetActiveObject之前调用 Application app = new Application();显示获取application实例，这个问题会解决，但是程序打开了两个office进程
                //但是调用 Application app = new Application(); 或者 Application app = new ApplicationClass(); app.Visible = true;同样的问题还会发生
                var app = (Microsoft.Office.Interop.Word.Application)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("000209FF-0000-0000-C000-000000000046")));

                if (app == null)
                {
                    return false;
                }

                //打开
                object fileName = srcFilePath;
                object confirmConversions = false;
                object readOnly = true;
                object addToRecentFiles = false;
                object password = "";
                object revert = true;
                object openFormat = Microsoft.Office.Interop.Word.WdOpenFormat.wdOpenFormatAuto;
                object encoding = null;
                object isVisible = false;
                // The file is opened read-only, without conversion prompts, kept out of recent
                // files and invisible. The empty password object is reused for all four password
                // slots.
                document = app.Documents.Open(ref fileName,
                    ref confirmConversions, ref readOnly, ref addToRecentFiles,
                    ref password, ref password, ref revert,
                    ref password, ref password, ref openFormat,
                    ref encoding, ref isVisible, ref missing,
                    ref missing, ref missing, ref missing);

                // A null result counts as failure, just like an exception.
                if (document == null)
                {
                    return false;
                }

                //保存
                object fileFormat = Microsoft.Office.Interop.Word.WdSaveFormat.wdFormatPDF;
                object desFile = desFilePath;
                object lockComments = false;
                object readOnlyRecommended = false;
                object embedTrueTypeFonts = false;
                object saveNativePictureFormat = false;
                object saveFormsData = true;
                // Setting fileFormat to wdFormatPDF makes SaveAs2 export a PDF to desFile. The
                // password and addToRecentFiles objects from the open step are reused.
                document.SaveAs2(ref desFile, ref fileFormat, ref lockComments, ref password,
                    ref addToRecentFiles, ref password, ref readOnlyRecommended,
                    ref embedTrueTypeFonts, ref saveNativePictureFormat, ref saveFormsData,
                    ref missing, ref missing, ref missing, ref missing,
                    ref missing, ref missing, ref missing);

                object saveChanges = Microsoft.Office.Interop.Word.WdSaveOptions.wdDoNotSaveChanges;
                // Closing with wdDoNotSaveChanges leaves the source document unmodified.
                document.Close(ref saveChanges, ref missing, ref missing);
            }
            catch (Exception)
            {
                // document is still null when CreateInstance or Open threw, so only a document
                // that was actually opened is closed here.
                if (document != null)
                {
                    object saveChanges = Microsoft.Office.Interop.Word.WdSaveOptions.wdDoNotSaveChanges;
                    document.Close(ref saveChanges, ref missing, ref missing);
                }

                return false;
            }

            return true;
        }

        public static void DocxToPDF(string srcFilePath, string desFilePath)
        {
            // Office is tried first. Aspose.Words converts only when convertUseOffice returns
            // false, and an exception from that fallback reaches Main.
            if (!convertUseOffice(srcFilePath, desFilePath))
            {
                Aspose.Words.Document doc = new Aspose.Words.Document(srcFilePath);
                doc.Save(desFilePath, Aspose.Words.SaveFormat.Pdf);

            }

        }

        /// <summary>
        /// Loads the presentation and saves all of its slides as PDF. No page range applies to this
        /// command.
        /// </summary>
        public static void PPTXToPDF(string srcFilePath, string desFilePath)
        {
            //加载演示文稿
            Aspose.Slides.Presentation presentation = new Aspose.Slides.Presentation(srcFilePath);

            //保存为PDF文档
            presentation.Save(desFilePath, Aspose.Slides.Export.SaveFormat.Pdf);
        }

        /// <summary>
        /// Loads the workbook and saves it as PDF. No page range applies to this command.
        /// </summary>
        public static void XLSXToPDF(string srcFilePath, string desFilePath)
        {
            //加载Excel工作簿
            Aspose.Cells.Workbook workbook = new Aspose.Cells.Workbook(srcFilePath);

            //保存为PDF文档
            workbook.Save(desFilePath, Aspose.Cells.SaveFormat.Pdf);
        }

        /// <summary>
        /// Loads the PDF, runs resource optimization with image recompression whose quality follows
        /// zipLevel, subsets embedded fonts and saves. Main only passes 0, 1 or 2, with 0 when the
        /// argument is absent.
        /// </summary>
        public static void OptimizeFileSize(string srcFile, string targetFilePath, int zipLevel)
        {
            //加载源PDF文档
            Document doc = new Document(srcFile, "");

            //优化PDF文件
            Aspose.Pdf.Optimization.OptimizationOptions options = new Aspose.Pdf.Optimization.OptimizationOptions();

            //指定优化选项以压缩文件大小

            //链接重复的流以消除流的冗余
            options.LinkDuplcateStreams = true;

            //删除未用的对象
            options.RemoveUnusedObjects = true;

            //删除未使用的流
            options.RemoveUnusedStreams = true;

            //删除用户私有信息
            options.RemovePrivateInfo = true;

            // Caps image resolution at 144 for the resize step enabled below.
            options.MaxResoultion = 144;

            options.ImageCompressionOptions.CompressImages = true;//开启图像压缩
            options.ImageCompressionOptions.ResizeImages = true;//开启图像尺寸调整
            // Higher levels compress harder. Level 0 gives quality 85, level 2 gives 50, and any
            // other value (1 from Main) gives 75.
            if (zipLevel == 0)
            {
                options.ImageCompressionOptions.ImageQuality = 85;
            }
            else if (zipLevel == 2)
            {
                options.ImageCompressionOptions.ImageQuality = 50;
            }
            else
            {
                options.ImageCompressionOptions.ImageQuality = 75;
            }

            doc.OptimizeResources(options);
            // Runs after OptimizeResources and subsets only fonts already embedded in the file.
            doc.FontUtilities.SubsetFonts(FontSubsetStrategy.SubsetEmbeddedFontsOnly);
            doc.Save(targetFilePath);
        }
        /// <summary>
        /// Scales the image to exactly width x height and writes it as a PNG to full_path,
        /// overwriting any existing file. Keeping the aspect ratio is the caller's job, done by
        /// calc_size.
        /// </summary>
        public static void resize_image(Image image, int width, int height, String full_path)
        {
            using var destImage = new Bitmap(width, height);
            using (var graphics = Graphics.FromImage(destImage))
            {
                graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                // SourceCopy writes source pixels, alpha included, straight over the new bitmap
                // instead of blending them.
                graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;

                graphics.DrawImage(image, 0, 0, width, height);

                using (var stream = File.Open(full_path, FileMode.Create))
                {
                    var myEncoder = System.Drawing.Imaging.Encoder.Quality;
                    var myEncoderParameters = new EncoderParameters(1);
                    var myEncoderParameter = new EncoderParameter(myEncoder, (byte)75);
                    myEncoderParameters.Param[0] = myEncoderParameter;

                    // The PNG encoder is found by matching its FormatID to the PNG format GUID.
                    // The quality parameter of 75 is passed along with it.
                    var ici = ImageCodecInfo.GetImageEncoders().FirstOrDefault(codec => codec.FormatID == System.Drawing.Imaging.ImageFormat.Png.Guid);
                    destImage.Save(stream, ici, myEncoderParameters);
                }
            }
        }
        /// <summary>
        /// 计算图像大小
        /// </summary>
        /// <param name="water_width"></param>
        /// <param name="water_height"></param>
        /// <param name="pdf_width"></param>
        /// <param name="pdf_height"></param>
        /// <param name="result_width"></param>
        /// <param name="result_height"></param>
        public static void calc_size(int water_width, int water_height, int pdf_width, int pdf_height, ref int result_width, ref int result_height)
        {
            // Fits the watermark inside the page while keeping its aspect ratio: the dimension
            // that overflows more is pinned to the page size and the other is divided by the same
            // ratio. Example: 800x400 on a 600x800 page gives ratios 1.333 and 0.5, so the width
            // becomes 600 and the height 400 / 1.333 = 300.
            double width_ratio = (double)(water_width) / pdf_width;
            double height_ratio = (double)(water_height) / pdf_height;

            if (width_ratio > height_ratio)
            {
                result_width = pdf_width;
                result_height = (int)(water_height / width_ratio);
            }
            else
            {
                result_height = pdf_height;
                result_width = (int)(water_width / height_ratio);
            }
        }
        /// <summary>
        /// Returns the lowercase hex MD5 of the UTF-8 bytes, 32 characters long. BitConverter gives
        /// dash-separated uppercase pairs, hence the Replace and ToLower.
        /// </summary>
        public static string GetMD5(string encypStr)
        {
            string retStr;
            MD5CryptoServiceProvider m5 = new MD5CryptoServiceProvider();

            //创建md5对象
            byte[] inputBye;
            byte[] outputBye;

            //使用utf-8编码方式把字符串转化为字节数组．
            inputBye = Encoding.GetEncoding("utf-8").GetBytes(encypStr);
            outputBye = m5.ComputeHash(inputBye);
            m5.Clear();

            retStr = BitConverter.ToString(outputBye);
            retStr = retStr.Replace("-", "").ToLower();
            return retStr;
        }


        /// <summary>
        /// 给PDF添加水印
        /// </summary>
        /// <param name="srcFile">原始文件路径</param>
        /// <param name="targetFilePath">保存文件路径</param>
        /// <param name="iOpacity">不透明度</param>
        /// <param name="watermark_file">水印文件</param>
        public static void AddMask2PdfDocument(string srcFile, string targetFilePath, int iOpacity, string watermark_file)
        {
            // Out-of-range opacity falls back to 10 instead of failing. The percentage then
            // becomes a fraction, so 30 gives 0.3.
            if (iOpacity < 0 || iOpacity > 100)
            {
                iOpacity = 10;
            }
            double nOpacity = iOpacity / (double)100;
            Document document = new Document(srcFile, "");
            using Image image = Image.FromFile(watermark_file);
            int water_width = image.Width;
            int water_height = image.Height;
            // Paths of resized copies are collected here so they can be deleted after the final
            // Save.
            var tmpImageNames = new System.Collections.Generic.List<string>();

            //第一页开始
            for (int i = 1; i <= document.Pages.Count; i++)
            {
                // Page size is truncated to whole units for each page, so pages of different sizes
                // each get their own fit.
                Aspose.Pdf.Rectangle rect = document.Pages[i].GetPageRect(false);
                int pdf_width = (int)rect.Width;
                int pdf_height = (int)rect.Height;

                // A watermark larger than the page in either dimension is shrunk with calc_size
                // and centred by alignment. Otherwise the original file is placed at an explicit,
                // centred position.
                if (water_width > pdf_width || water_height > pdf_height)
                {
                    //计算图片大小
                    int result_width = 0, result_height = 0;
                    calc_size(water_width, water_height, pdf_width, pdf_height, ref result_width, ref result_height);

                    //调整图像尺寸
                    string tmpImageName = string.Format("{0}\\CalriTraWaterMark{1}.png",
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        GetMD5(targetFilePath + DateTime.Now.ToFileTimeUtc().ToString()));
                    // The temp name hashes the target path plus the current UTC file time and puts
                    // a PNG in the roaming application data folder.
                    resize_image(image, result_width, result_height, tmpImageName);
                    tmpImageNames.Add(tmpImageName);
                    //用于文档和章节的水印
                    WatermarkArtifact img = new WatermarkArtifact();
                    img.SetImage(tmpImageName);
                    img.Opacity = nOpacity;
                    img.IsBackground = false;
                    img.ArtifactHorizontalAlignment = HorizontalAlignment.Center;
                    img.ArtifactVerticalAlignment = VerticalAlignment.Center;
                    // Each page gets its own artifact built from the image written for that page's
                    // size.
                    document.Pages[i].Artifacts.Add(img);
                }
                else
                {
                    //用于文档和章节的水印
                    WatermarkArtifact img = new WatermarkArtifact();
                    img.SetImage(watermark_file);
                    img.Opacity = nOpacity;
                    img.IsBackground = false;

                    // Integer offsets centre the unscaled image. Example: a 200x100 image on a
                    // 600x800 page is placed at (200, 350).
                    int polx = (pdf_width - water_width) / 2;
                    int poly = (pdf_height - water_height) / 2;

                    Aspose.Pdf.Point point = new Aspose.Pdf.Point(polx, poly);
                    img.Position = point;

                    document.Pages[i].Artifacts.Add(img);
                }


            }


            document.Save(targetFilePath);
            // The resized PNGs are removed only after the document has been saved.
            tmpImageNames.ForEach(File.Delete);
        }

        /// <summary>
        /// 去除PDF文档的水印
        /// </summary>
        /// <param name="srcFile"></param>
        /// <param name="targetFilePath"></param>
        public static void RemoveMaskFromPDFDocument(string srcFile, string targetFilePath)
        {
            // Removes every artifact whose subtype is Watermark on every page. Artifacts are
            // scanned from the highest index down, so a deletion never shifts one that has not yet
            // been checked. Unused objects and streams are then dropped before the save.
            Document doc = new Document(srcFile);

            // 遍历文档页
            for (int I = 1; I <= doc.Pages.Count; I++)
            {
                // 遍历页中每张图像
                for (int J = doc.Pages[I].Artifacts.Count; J >= 1; J--)
                {
                    // 测试图像以确保它是水印
                    if (doc.Pages[I].Artifacts[J].Subtype == Artifact.ArtifactSubtype.Watermark)
                    {
                        // 删除水印
                        doc.Pages[I].Artifacts.Delete(J);
                    }
                }
            }

            //删除未用的对象
            Aspose.Pdf.Optimization.OptimizationOptions options = new Aspose.Pdf.Optimization.OptimizationOptions();
            // Only unused objects and streams are cleared here, so resources left unreferenced by
            // the deleted watermarks are removed without the image recompression OptimizeFileSize
            // applies.
            options.RemoveUnusedObjects = true;
            //删除未使用的流
            options.RemoveUnusedStreams = true;
            doc.OptimizeResources(options);

            //保存输出
            doc.Save(targetFilePath);
        }
        /// <summary>
        /// Loads the EPUB into a PDF Document with EpubLoadOptions and trims it to the page range.
        /// It then clears title, author and subject and saves as PDF.
        /// </summary>
        public static void EPubToPDF(string srcFile, string targetFilePath, int nStartIndex, int nEndIndex)
        {
            EpubLoadOptions loadOptions = new EpubLoadOptions();
            Document document = new Document(srcFile, loadOptions);
            SelectPageFromPdfDocument(document, nStartIndex, nEndIndex);
            document.Info.Title = "";
            document.Info.Author = "";
            document.Info.Subject = "";

            // Save the PDF document
            document.Save(targetFilePath);
        }

        /// <summary>
        /// Argument order is command, source, target, then command-specific extras. The two
        /// WatermarkEngine commands are matched before the three-argument check.
        /// </summary>
        static int Main(string[] args)
        {
            try
            {
                SetLicenseUsingEmbeddedResource();
                if ((args.Length == 1 || args.Length == 2) &&
                    args[0] == "WatermarkPreviewSession")
                {
                    // The optional second argument is passed through, or null when it is absent.
                    WatermarkEngine.PreviewSession(args.Length == 2 ? args[1] : null);
                    return 0;
                }
                // AddTextWaterMark takes source, target and a settings argument. The settings must
                // have Kind "text", otherwise the ArgumentException ends in Main's catch with -1.
                if (args.Length == 4 && args[0] == "AddTextWaterMark")
                {
                    var settings = WatermarkEngine.ReadSettings(args[3]);
                    if (settings.Kind != "text") throw new ArgumentException("Expected text watermark.");
                    WatermarkEngine.Save(args[1], args[2], settings);
                    return 0;
                }
                if (args.Length < 3)
                {
                    Console.WriteLine("params num below 3");
                    return -1;
                }
                string cmds = args[0];
                string srcFile = args[1];
                string targetFilePath = args[2];

                if (cmds == "OptimizeFileSize")
                {
                    //zipLevel 取值范围为[0 2]
                    int zipLevel = 0;
                    // Without a fourth argument zipLevel stays 0, and a value that does not parse
                    // or lies outside 0..2 is rejected.
                    if (args.Length >= 4)
                    {
                        if (!int.TryParse(args[3], out zipLevel) || (zipLevel < 0 || zipLevel > 2))
                        {
                            Console.WriteLine("Invalid zip level");
                            return -1;
                        }
                    }
                    OptimizeFileSize(srcFile, targetFilePath, zipLevel);
                }
                else if (cmds == "AddWaterMark")
                {
                    if (args.Length < 5)
                    {
                        Console.WriteLine("arguments length error");
                        return -1;
                    }
                    //本函数专门为添加水印提供，提高效率
                    int nOpacity = 10;
                    // Opacity is required here with no default, and must parse to 0..100.
                    if (!int.TryParse(args[3], out nOpacity) || (nOpacity < 0 || nOpacity > 100))
                    {
                        Console.WriteLine("Invalid nOpacity");
                        return -1;
                    }
                    string watermark_file = args[4];
                    // With a sixth argument, settings are read from it and then overridden: Kind
                    // becomes "image", the fifth argument becomes ImagePath, and opacity becomes
                    // transparency, so opacity 30 gives Transparency 70. Without it,
                    // AddMask2PdfDocument handles each page.
                    if (args.Length >= 6)
                    {
                        var settings = WatermarkEngine.ReadSettings(args[5]);
                        settings.Kind = "image";
                        settings.ImagePath = watermark_file;
                        settings.Transparency = 100 - nOpacity;
                        WatermarkEngine.Save(srcFile, targetFilePath, settings);
                    }
                    else
                    {
                        AddMask2PdfDocument(srcFile, targetFilePath, nOpacity, watermark_file);
                    }
                }
                else
                {
                    int nStartIndex = 1;
                    // -1 means no end was given. It skips the range check below and makes
                    // SelectPageFromPdfDocument keep every page from the start page on.
                    int nEndIndex = -1;



                    if (args.Length >= 4)
                    {
                        // The start index must be at least 1. Its upper bound is not checked here,
                        // so a start past the last page reaches SelectPageFromPdfDocument, which
                        // then keeps every page.
                        if (!int.TryParse(args[3], out nStartIndex) || nStartIndex < 1)
                        {
                            Console.WriteLine("Invalid start page index");
                            return -1;
                        }
                    }
                    if (args.Length >= 5)
                    {
                        // Any integer parses here, including 0 or negatives. The check below
                        // rejects any end below the start except -1, which was already treated as
                        // open-ended.
                        if (!int.TryParse(args[4], out nEndIndex))
                        {
                            Console.WriteLine("Invalid end page index");
                            return -1;
                        }
                    }

                    if (nEndIndex < nStartIndex && nEndIndex != -1)
                    {
                        Console.WriteLine("End page index must be greater than or equal to start page index");
                        return -1;
                    }

                    // Command names are compared case-sensitively, and the page range reaches only
                    // the conversions from PDF and EPubToPDF.
                    if (cmds == "PDFToDOCX")
                    {
                        PDFToDOCX(srcFile, nStartIndex, nEndIndex, targetFilePath, true);
                    }
                    else if (cmds == "PDFToDOCXNoEdit")
                    {
                        PDFToDOCX(srcFile, nStartIndex, nEndIndex, targetFilePath, false);
                    }
                    else if (cmds == "PDFtoXLSXMultiPage")
                    {
                        PDFtoXLSX(srcFile, nStartIndex, nEndIndex, targetFilePath, false);
                    }
                    else if (cmds == "PDFtoXLSX")
                    {
                        PDFtoXLSX(srcFile, nStartIndex, nEndIndex, targetFilePath, true);
                    }
                    else if (cmds == "PDFToPPTX")
                    {
                        PDFToPPTX(srcFile, nStartIndex, nEndIndex, targetFilePath);
                    }
                    else if (cmds == "PDFToEPub")
                    {
                        PDFToEPub(srcFile, nStartIndex, nEndIndex, targetFilePath);
                    }
                    else if (cmds == "PDFToHtml")
                    {
                        PDFToHtml(srcFile, nStartIndex, nEndIndex, targetFilePath);
                    }
                    else if (cmds == "DocxToPDF")
                    {
                        DocxToPDF(srcFile, targetFilePath);
                    }
                    else if (cmds == "PPTXToPDF")
                    {
                        PPTXToPDF(srcFile, targetFilePath);
                    }
                    else if (cmds == "XLSXToPDF")
                    {
                        XLSXToPDF(srcFile, targetFilePath);
                    }
                    else if (cmds == "RemoveWaterMark")
                    {
                        RemoveMaskFromPDFDocument(srcFile, targetFilePath);
                    }
                    else if (cmds == "EPubToPDF")
                    {
                        EPubToPDF(srcFile, targetFilePath, nStartIndex, nEndIndex);
                    }
                    else
                    {
                        Console.WriteLine("Unknown command");
                        return -1;
                    }
                }
                return 0;
            }
            catch (Exception ex)
            {
                // Only the exception message is printed, and the caller sees -1 for both
                // validation errors and failures.
                Console.WriteLine("Error: " + ex.Message);
                return -1;
            }
        }
    }
}
