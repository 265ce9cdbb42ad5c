using System.Text.Json.Serialization;

namespace QuaroTro
{
    /// <summary>
    /// The server's reply to the balance query: how many pages the user may still convert on the
    /// server. The value comes as sent and can be negative; callers show a negative balance as zero.
    /// </summary>
    internal sealed record OfficeEntitlement([property: JsonPropertyName("balance")] long Balance);
}
