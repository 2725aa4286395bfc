/*
 * Immutable error value for memo API calls: a numeric code, a message that is never null and, for
 * conflicts, the server's current copy of the memo. The factories fix the code to the matching
 * HTTP-style status, and -1 marks errors raised on the client side.
 */
using Newtonsoft.Json;

namespace QFramework.Example
{
    public sealed class MemoApiError
    {
        public int Code { get; }
        public string Message { get; }
        public MemoItemDto CurrentMemo { get; }

        public MemoApiError(int code, string message, MemoItemDto currentMemo = null)
        {
            Code = code;
            Message = message ?? string.Empty;
            CurrentMemo = currentMemo;
        }

        public static MemoApiError BadRequest(string message)
        {
            return new MemoApiError(400, message);
        }

        public static MemoApiError NotFound(string message)
        {
            return new MemoApiError(404, message);
        }

        public static MemoApiError Conflict(string message, MemoItemDto currentMemo)
        {
            return new MemoApiError(409, message, currentMemo);
        }

        public static MemoApiError Gone(string message)
        {
            return new MemoApiError(410, message);
        }

        public static MemoApiError LocalError(string message)
        {
            return new MemoApiError(-1, message);
        }

        /// <summary>
        /// Prefers the business code, falls back to the HTTP status when that is null, and to -1
        /// when the response itself is null. Example: no business code and status 500 give code
        /// 500.
        /// </summary>
        public static MemoApiError FromChannelResponse(ChannelResponse response)
        {
            return new MemoApiError(
                response?.BusinessCode ?? (int)(response?.StatusCode ?? -1),
                ChannelResponse.GetErrorMessage(response));
        }
    }
}
