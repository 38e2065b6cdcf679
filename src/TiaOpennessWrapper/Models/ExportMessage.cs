using Newtonsoft.Json;

namespace TiaOpennessWrapper.Models
{
    /// <summary>
    /// One message of an export or import: the object it is about, its kind, and the message
    /// type ("info", "success", "warning", "error" or "deleted").
    /// </summary>
    public class ExportMessage
    {
        [JsonProperty("name")]
        public string Name { get; set; } = "";

        [JsonProperty("objectType")]
        public string ObjectType { get; set; } = "";

        [JsonProperty("type")]
        public string Type { get; set; } = "";

        [JsonProperty("message")]
        public string Message { get; set; } = "";

        [JsonProperty("details")]
        public string Details { get; set; }

        [JsonProperty("filePath")]
        public string FilePath { get; set; }

        public static ExportMessage Info(string name, string type, string message)
        {
            return Create("info", name, type, message, null, null);
        }

        public static ExportMessage Success(string name, string type, string filePath, string message)
        {
            return Create("success", name, type, message, null, filePath);
        }

        public static ExportMessage Warning(string name, string type, string message, string details = null, string filePath = null)
        {
            return Create("warning", name, type, message, details, filePath);
        }

        public static ExportMessage Error(string name, string type, string message, string details = null, string filePath = null)
        {
            return Create("error", name, type, message, details, filePath);
        }

        public static ExportMessage Deleted(string name, string type, string message)
        {
            return Create("deleted", name, type, message, null, null);
        }

        private static ExportMessage Create(string kind, string name, string type, string message, string details, string filePath)
        {
            return new ExportMessage { Type = kind, Name = name, ObjectType = type, Message = message, Details = details, FilePath = filePath };
        }
    }
}
