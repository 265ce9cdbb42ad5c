/*
 * Holds a task's id and integer status, read from the JSON keys task_ID and task_Status.
 */
using System.Threading.Tasks;


namespace QuaroTro
{
    internal sealed record ConversionTaskStatus([property: System.Text.Json.Serialization.JsonPropertyName("task_ID")] ulong TaskId, [property: System.Text.Json.Serialization.JsonPropertyName("task_Status")] int TaskStatus);
}
