/*
 * Holds one message from an export or import run as a JSON record. Its factory methods fix the
 * Type string for each kind and leave the fields that kind does not use null.
 */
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

        /// <summary>
        /// Stays null unless Warning or Error pass one. Unlike the four string properties above, it
        /// has no empty-string default.
        /// </summary>
        [JsonProperty("details")]
        public string Details { get; set; }

        /// <summary>
        /// Set only by Success, Warning and Error; null for info and deleted messages.
        /// </summary>
        [JsonProperty("filePath")]
        public string FilePath { get; set; }

        public static ExportMessage Info(string name, string objectType, string message)
        {
            return Create("info", name, objectType, message, null, null);
        }

        /// <summary>
        /// Note the order: filePath comes before message here, while Warning and Error take it last
        /// and as an optional argument.
        /// </summary>
        public static ExportMessage Success(string name, string objectType, string filePath, string message)
        {
            return Create("success", name, objectType, message, null, filePath);
        }

        public static ExportMessage Warning(string name, string objectType, string message, string details = null, string filePath = null)
        {
            return Create("warning", name, objectType, message, details, filePath);
        }

        public static ExportMessage Error(string name, string objectType, string message, string details = null, string filePath = null)
        {
            return Create("error", name, objectType, message, details, filePath);
        }

        public static ExportMessage Deleted(string name, string objectType, string message)
        {
            return Create("deleted", name, objectType, message, null, null);
        }

        /// <summary>
        /// Shared by every factory, with kind becoming Type. For example, Deleted("Pump1", "Block",
        /// "removed") gives Type "deleted" with Details and FilePath null.
        /// </summary>
        private static ExportMessage Create(string kind, string name, string objectType, string message, string details, string filePath)
        {
            return new ExportMessage { Type = kind, Name = name, ObjectType = objectType, Message = message, Details = details, FilePath = filePath };
        }
    }
}
