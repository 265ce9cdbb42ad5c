using System.Text.Json.Serialization;

namespace QuaroTro
{
    /// <summary>
    /// The user block every request to the conversion server carries (see AcrobatTypes.cs). The
    /// machine id stands for the user, since the app has no accounts; the same key spelling rule
    /// applies as for the other records, so each name must stay as written here.
    /// </summary>
    internal sealed record ServerUserInfo(
        [property: JsonPropertyName("app_id")] string AppId,
        [property: JsonPropertyName("app_type")] int AppType,
        [property: JsonPropertyName("user_type")] int UserType,
        [property: JsonPropertyName("machine_id")] string MachineId)
    {
        /// <summary>
        /// Builds the block for this installation from the app's fixed server settings and the
        /// machine id stored in the registry.
        /// </summary>
        public static ServerUserInfo ForMachine(string machineId)
        {
            return new ServerUserInfo(
                OfficeConversionFeature.AppId,
                OfficeConversionFeature.AppType,
                OfficeConversionFeature.UserType,
                machineId);
        }
    }
}
