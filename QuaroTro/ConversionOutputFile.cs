using System.Globalization;
using System.IO;

namespace QuaroTro
{
    internal static class ConversionOutputFile
    {
        /// <summary>
        /// Moves a finished output to folder\baseName.ext, or to baseName1.ext, baseName2.ext, ...
        /// when that name is taken, and returns the path it now has. Nothing is ever overwritten:
        /// a name that appears between the check and the move is skipped like any other taken
        /// name.
        /// </summary>
        public static string MoveToUniquePath(string tempPath, string folder, string baseName, string extension)
        {
            for (int index = 0; ; index++)
            {
                string suffix = index == 0 ? "" : index.ToString(CultureInfo.InvariantCulture);
                string path = Path.Combine(folder, baseName + suffix + extension);
                if (Path.Exists(path))
                {
                    continue;
                }
                try
                {
                    File.Move(tempPath, path, overwrite: false);
                    return path;
                }
                catch (IOException) when (Path.Exists(path))
                {
                }
            }
        }
    }
}
