/*
 * Immutable records that carry store, conversion-task and status payloads as JSON. Each property's
 * wire name is fixed by JsonPropertyName, so renaming a C# property leaves the JSON unchanged.
 * Request records pair a ServerUserInfo with a task description or a TaskStatusUpdate.
 */
using System.Text.Json.Serialization;

namespace QuaroTro
{
    internal sealed record OfficeStoreProduct([property: JsonPropertyName("product_type")] int ProductType, [property: JsonPropertyName("product_id")] string ProductId);
    internal sealed record MicrosoftStoreServiceTicket([property: JsonPropertyName("service_ticket")] string ServiceTicket);
    internal sealed record MicrosoftStoreDeliveryRequest([property: JsonPropertyName("userInfo")] ServerUserInfo UserInfo, [property: JsonPropertyName("collectionsId")] string CollectionsId);
    internal sealed record CommitConversionRequest([property: JsonPropertyName("userInfo")] ServerUserInfo UserInfo, [property: JsonPropertyName("taskInfo")] ConversionTaskInfo TaskInfo);
    internal sealed record ConversionTaskInfo([property: JsonPropertyName("page_count")] int PageCount, [property: JsonPropertyName("select_pages")] string SelectedPages, [property: JsonPropertyName("task_type")] int TaskType, [property: JsonPropertyName("src_file_type")] string SourceFileType);
    /// <summary>
    /// Keys use mixed capitalisation, such as task_ID and upload_URL. System.Text.Json matches
    /// names case-sensitively by default, so these spellings must be kept exactly for
    /// deserialization to fill the properties.
    /// </summary>
    internal sealed record ConversionTaskResult([property: JsonPropertyName("task_ID")] ulong TaskId, [property: JsonPropertyName("content_Type")] string ContentType, [property: JsonPropertyName("upload_URL")] string UploadUrl);
    internal sealed record TaskStatusUpdate([property: JsonPropertyName("task_id")] ulong TaskId, [property: JsonPropertyName("status")] int Status);
    /// <summary>
    /// This record uses user_Info rather than the userInfo used above, so the two spellings are not
    /// interchangeable.
    /// </summary>
    internal sealed record UploadStatusRequest([property: JsonPropertyName("user_Info")] ServerUserInfo UserInfo, [property: JsonPropertyName("upload_Status")] TaskStatusUpdate UploadStatus);
    /// <summary>
    /// Reuses TaskStatusUpdate from UploadStatusRequest; only the enclosing key, file_save_status,
    /// differs.
    /// </summary>
    internal sealed record FileSaveStatusRequest([property: JsonPropertyName("user_Info")] ServerUserInfo UserInfo, [property: JsonPropertyName("file_save_status")] TaskStatusUpdate FileSaveStatus);
}
