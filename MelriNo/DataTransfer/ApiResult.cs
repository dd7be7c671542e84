/*
 * Response envelopes carrying a status, an optional message and a numeric error code; the generic
 * form adds a nullable payload in Data.
 */
using MelriNo.DataTransfer.Enum;

namespace MelriNo.DataTransfer
{
    public class ApiResult
    {
        public ApiResultStatus Status { get; set; }
        public string? StatusMessage { get; set; }
        public int ErrorCode { get; set; }
    }

    public class ApiResult<T>
    {
        public ApiResultStatus Status { get; set; }
        public T? Data { get; set; }
        public string? StatusMessage { get; set; }
        public int ErrorCode { get; set; }
    }
}
