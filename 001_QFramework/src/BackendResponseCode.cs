/*
 * Holds the business codes carried in backend JSON envelopes and maps them to short default
 * messages. Both 0 and 200 count as success.
 */
using Newtonsoft.Json.Linq;

/// <summary>
/// 后端 JSON envelope 的业务状态码。
/// </summary>
public static class BackendResponseCode
{
    public const int LegacySuccess = 0;
    public const int Success = 200;
    public const int ParameterError = 400;
    public const int Unauthorized = 401;
    public const int Forbidden = 403;
    public const int NotFound = 404;
    public const int DuplicateRequest = 409;
    public const int ServerError = 500;

    public static bool IsSuccess(int code)
    {
        // IsSuccess(0) and IsSuccess(200) are true; IsSuccess(201) is false.
        return code == LegacySuccess || code == Success;
    }

    public static string GetDefaultMessage(int code)
    {
        switch (code)
        {
            case LegacySuccess:
            case Success:
                return "成功";
            case ParameterError:
                return "参数错误";
            case Unauthorized:
                return "未授权";
            case Forbidden:
                return "无权限";
            case NotFound:
                return "未找到";
            case DuplicateRequest:
                return "重复请求";
            case ServerError:
                return "服务端异常";
            // An empty string marks an unknown code; callers test it with IsNullOrWhiteSpace and
            // fall back to other text.
            default:
                return string.Empty;
        }
    }
}
