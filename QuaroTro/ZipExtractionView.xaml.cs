/*
 * Extends FileItem with a settable FileSize text that starts empty.
 */
namespace QuaroTro
{
    class ZipFileItem : FileItem
    {
        string fileSize = "";
        public string FileSize { get { return fileSize; } set { fileSize = value; } }
    }
}
