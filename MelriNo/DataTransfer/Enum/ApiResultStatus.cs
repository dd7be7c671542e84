/*
 * Outcome of an API call; Success is 0, so a default value reads as success.
 */
namespace MelriNo.DataTransfer.Enum
{
    public enum ApiResultStatus
    {
        Success,
        Error
    }
}
