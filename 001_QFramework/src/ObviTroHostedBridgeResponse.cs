/*
 * Turns a hosted-bridge HTTP status and body into one Issue reason plus the error fields, and
 * builds short diagnostic strings for logs. Parse sets Issue from the status first, then replaces
 * it as each envelope check fails. Issue ends up null only for a 200 or 202 whose integer code
 * matches the status and whose data is an object. Both diagnostic builders pass through only
 * values that match strict patterns or GUID form, and print placeholders for everything else.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

public sealed class ObviTroHostedBridgeResponse
{
    public JObject Data;
    public string Issue, ErrorCode, Message, RequestId;
    public bool? Retryable;
    public long? RetryAfterMs;
    /// <summary>
    /// A null state or missing parts give "missing_or_invalid" or "none". For example, a request
    /// object whose request_id is "abc" yields request_id=invalid, and no request object yields
    /// none.
    /// </summary>
    public static string StateDiagnostic(JObject state)
    {
        string phase=SafeLabel(state?["phase"]);
        JObject error=state?["last_error"] as JObject;
        JObject request=state?["model_session_request"] as JObject;
        string requestId=request?["request_id"]?.Type==JTokenType.String?(string)request["request_id"]:null;
        Guid parsed;
        return "phase="+phase+",can_submit="+SafeScalar(state?["can_submit"])+",last_error="+(error==null?"none":SafeLabel(error["error_code"]))+",retryable="+SafeScalar(error?["retryable"])+",retry_after_ms="+SafeScalar(error?["retry_after_ms"])+",request_id="+(Guid.TryParseExact(requestId,"D",out parsed)?requestId:(request==null?"none":"invalid"))+",request_reason="+(request==null?"none":SafeLabel(request["reason"]));
    }
    private static string SafeScalar(JToken value)
    {
        // Booleans print as lowercase words. An integer is printed with invariant culture only if
        // it fits in a long, so 1.5 or an oversized integer prints "missing_or_invalid".
        if(value!=null&&value.Type==JTokenType.Boolean)return(bool)value?"true":"false";
        long number;return value!=null&&value.Type==JTokenType.Integer&&long.TryParse(value.ToString(),out number)?number.ToString(CultureInfo.InvariantCulture):"missing_or_invalid";
    }
    private static string SafeLabel(JToken value)
    {
        string text=value!=null&&value.Type==JTokenType.String?(string)value:null;
        // A label must start with a letter and be at most 64 letters, digits or underscores.
        return text!=null&&Regex.IsMatch(text,"^[A-Za-z][A-Za-z0-9_]{0,63}$")?text:"missing_or_invalid";
    }
    public static ObviTroHostedBridgeResponse Parse(long status,string text)
    {
        // Status 0 means no HTTP response arrived; otherwise the starting reason is, for example,
        // "http_503".
        var parsed=new ObviTroHostedBridgeResponse{Issue=status==0?"transport_failure":"http_"+status};
        if(string.IsNullOrWhiteSpace(text))
        {
            // An empty body keeps "transport_failure" when status is 0.
            if(status!=0)parsed.Issue="empty_response";
            return parsed;
        }
        try
        {
            // A duplicate key throws, and the catch below reports it as invalid_json, as it does
            // for a root that is not an object.
            var envelope=JObject.Parse(text,new JsonLoadSettings{DuplicatePropertyNameHandling=DuplicatePropertyNameHandling.Error});
            var data=envelope["data"] as JObject;
            parsed.Message=envelope["message"]?.Type==JTokenType.String?(string)envelope["message"]:null;
            parsed.ErrorCode=data?["error_code"]?.Type==JTokenType.String?(string)data["error_code"]:null;
            parsed.RequestId=data?["request_id"]?.Type==JTokenType.String?(string)data["request_id"]:null;
            if(data?["retryable"]?.Type==JTokenType.Boolean)parsed.Retryable=(bool)data["retryable"];
            // A negative or non-integer retry delay is ignored and stays null.
            long retry;if(data?["retry_after_ms"]?.Type==JTokenType.Integer&&long.TryParse(data["retry_after_ms"].ToString(),out retry)&&retry>=0)parsed.RetryAfterMs=retry;
            // The error fields above are kept even when these checks fail. A matching code on any
            // status other than 200/202, such as 404, leaves Issue as "http_404".
            if(envelope["code"]?.Type!=JTokenType.Integer)parsed.Issue="envelope_code_missing_or_invalid";
            else if(!JToken.DeepEquals(envelope["code"],new JValue(status)))parsed.Issue="envelope_code_mismatch";
            else if(status==200||status==202){parsed.Data=data;parsed.Issue=data==null?"envelope_data_missing_or_invalid":null;}
        }
        catch(Exception){parsed.Issue="invalid_json";}
        return parsed;
    }
    public string Diagnostic(JObject request,string credential)
    {
        string code=ErrorCode!=null&&Regex.IsMatch(ErrorCode,"^[A-Z][A-Z0-9_]{0,63}$")?ErrorCode:"missing_or_invalid";
        string detail=Message??"";
        if(!string.IsNullOrEmpty(credential))detail=detail.Replace(credential,"<redacted>");
        // Every non-empty string in the request is masked, longest first, so a long value is
        // replaced whole before a shorter value inside it can split it.
        if(request!=null)foreach(string value in request.Descendants().OfType<JValue>().Where(v=>v.Type==JTokenType.String).Select(v=>(string)v).Where(v=>!string.IsNullOrEmpty(v)).OrderByDescending(v=>v.Length))detail=detail.Replace(value,"<redacted>");
        // Any run of 24 or more token-like characters is masked as well.
        detail=Regex.Replace(detail,"[A-Za-z0-9_./+=-]{24,}","<redacted>");
        // Control characters and angle brackets become spaces, including the brackets of the
        // placeholders inserted above.
        detail=Regex.Replace(detail,"[\\r\\n\\t\\x00-\\x1f<>]"," ");
        if(detail.Length>256)detail=detail.Substring(0,256);
        Guid parsedRequestId;string diagnosticRequestId=Guid.TryParseExact(RequestId,"D",out parsedRequestId)?RequestId:"missing_or_invalid";
        // A null Retryable or RetryAfterMs prints as an empty value.
        return "reason="+Issue+",error_code="+code+",request_id="+diagnosticRequestId+",retryable="+Retryable+",retry_after_ms="+RetryAfterMs+",message="+detail;
    }
}
