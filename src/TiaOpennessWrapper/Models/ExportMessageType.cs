/*
 * Declares four message kinds: Info, Warning, Error, Success.
 */
namespace TiaOpennessWrapper.Models
{
    public enum ExportMessageType { Info, Warning, Error, Success }
}
