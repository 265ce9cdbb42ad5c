namespace PDFOfficeBack
{
    internal static class WatermarkEngine
    {
        public static WatermarkSettings ReadSettings(string path) => throw new System.NotSupportedException("WatermarkEngine is not implemented yet.");

        public static void Save(string source, string target, WatermarkSettings settings) => throw new System.NotSupportedException("WatermarkEngine is not implemented yet.");

        public static void PreviewSession(string directory) => throw new System.NotSupportedException("WatermarkEngine is not implemented yet.");
    }
}
