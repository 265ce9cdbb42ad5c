/*
 * Fixed settings for server-side Office conversion; IsEnabled is hard-wired false, so callers that
 * check it skip the server.
 */
namespace QuaroTro
{
    static class OfficeConversionFeature
    {
        public const int AppType = 20;
        public const int UserType = 0;
        public const string AppId = "YOUR_APP_ID";
        public const string ApiBaseUrl = "https://api.converter.example/";
        public const int MaxParallelConversions = 10;

        public static bool IsEnabled => false;
    }
}
