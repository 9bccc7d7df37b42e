#region

using System.Text.Json;

#endregion

namespace DeploymentCommon
{
    public static class JSON
    {
        /// <summary>
        /// The JSON text of a value, such as the list of event tables that Logger sends.
        /// </summary>
        public static string JsonEncode(object value)
        {
            return JsonSerializer.Serialize(value);
        }
    }
}
