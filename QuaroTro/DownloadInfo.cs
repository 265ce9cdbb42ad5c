/*
 * Binds the JSON keys task_ID, file_Type and url to a task id, file type and URL.
 */
namespace QuaroTro
{
    internal sealed record DownloadInfo([property: System.Text.Json.Serialization.JsonPropertyName("task_ID")] ulong TaskId, [property: System.Text.Json.Serialization.JsonPropertyName("file_Type")] string FileType, [property: System.Text.Json.Serialization.JsonPropertyName("url")] string Url);
}
