/*
 * Reads and changes the user's content locale through a server endpoint and checks the state the
 * server returns. ContentLocaleApi sends a GET for Read and a PATCH with the trimmed locale and
 * expected revision for Set, parsing replies with ContentLocaleState.Parse. Every outcome reaches
 * either the success callback or a ContentLocaleFailure that carries status, error code, the
 * server's current state on a conflict, and a flag asking the caller to read the state back.
 * ContentLocaleModel holds the confirmed state, a busy flag and the last error.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QFramework;
using System;

public sealed class ContentLocaleState
{
    /// <summary>
    /// Equals 2^53 − 1; revisions above it are rejected both when parsing and before sending.
    /// </summary>
    public const long MaxRevision = 9007199254740991L;
    public string ContentLocale { get; private set; }
    public bool Initialized { get; private set; }
    public long Revision { get; private set; }

    public static ContentLocaleState Parse(JToken data)
    {
        if (!(data is JObject) || !(data["contentLocale"] is JToken locale) || locale.Type != JTokenType.String
            || !(data["initialized"] is JToken initialized) || initialized.Type != JTokenType.Boolean
            || !(data["revision"] is JToken revision) || revision.Type != JTokenType.Integer)
            throw new FormatException("Invalid content locale response.");
        long number = (long)data["revision"];
        bool isInitialized = (bool)data["initialized"];
        string value = (string)data["contentLocale"];
        // An initialized state needs a revision of at least 1 and an uninitialized one exactly 0,
        // and the locale must be "zh-CN" or "en". Example: initialized false with revision 3 is
        // rejected.
        if (number < 0 || number > MaxRevision || (isInitialized ? number < 1 : number != 0)
            || (value != "zh-CN" && value != "en"))
            throw new FormatException("Invalid content locale state.");
        return new ContentLocaleState { ContentLocale = value, Initialized = isInitialized, Revision = number };
    }
}

public sealed class ContentLocaleFailure
{
    public long HttpStatus;
    public string ErrorCode;
    public ContentLocaleState Current;
    public bool RequiresReadBack;
}

public sealed class ContentLocaleApi
{
    public const string Path = "/game/user/contentLocale";
    private readonly IRequestChannel channel;
    public ContentLocaleApi(IRequestChannel channel) { this.channel = channel; }

    public void Read(AIRuntimeDriver runner, Action<ContentLocaleState> success,
        Action<ContentLocaleFailure> failure) { Send(runner, null, success, failure); }

    public void Set(AIRuntimeDriver runner, string locale, long expectedRevision,
        Action<ContentLocaleState> success, Action<ContentLocaleFailure> failure)
    {
        // Bad input fails at once with a made-up 400 status, and no request is sent.
        if (string.IsNullOrWhiteSpace(locale) || expectedRevision < 0
            || expectedRevision > ContentLocaleState.MaxRevision)
        {
            failure?.Invoke(new ContentLocaleFailure
            {
                ErrorCode = "CONTENT_LOCALE_INVALID",
                HttpStatus = 400
            });
            return;
        }
        string body = JsonConvert.SerializeObject(new { locale = locale.Trim(), expectedRevision });
        Send(runner, body, success, failure);
    }

    private void Send(AIRuntimeDriver runner, string body, Action<ContentLocaleState> success,
        Action<ContentLocaleFailure> failure)
    {
        // A null body selects GET (Read); any body selects PATCH (Set).
        channel.Send(runner, new ChannelRequest
        {
            Path = Path,
            Method = body == null ? AIHttpMethod.Get : AIHttpMethod.Patch,
            Body = body,
            RequireAuth = true,
            SuppressBodyLogging = true
        }, response =>
        {
            ContentLocaleState state;
            try
            {
                JObject envelope = BusinessLocalization.ParseObject(response.Text);
                // Success needs both HTTP 200 and envelope code 200 along with a valid state;
                // anything else becomes a failure.
                if (response.StatusCode != 200 || (int?)envelope["code"] != 200)
                    throw new FormatException();
                state = ContentLocaleState.Parse(envelope["data"]);
            }
            catch (Exception)
            {
                failure?.Invoke(new ContentLocaleFailure
                {
                    HttpStatus = response.StatusCode,
                    ErrorCode = "CONTENT_LOCALE_INVALID_RESPONSE",
                    RequiresReadBack = body != null
                });
                return;
            }
            success?.Invoke(state);
        }, response =>
        {
            var failureState = new ContentLocaleFailure
            {
                HttpStatus = response != null ? response.StatusCode : 0,
                RequiresReadBack = body != null && (response == null || response.StatusCode == 0 || response.StatusCode >= 500)
            };
            try
            {
                // Error-body parsing is best effort: a null response or bad JSON is swallowed,
                // leaving ErrorCode null, so failure is still invoked.
                JToken data = BusinessLocalization.ParseObject(response.Text)["data"];
                failureState.ErrorCode = (string)data?["errorCode"];
                // On a 409 conflict, Current carries the server's state, for example its newer
                // revision.
                if (failureState.HttpStatus == 409 && failureState.ErrorCode == "CONTENT_LOCALE_CONFLICT")
                    failureState.Current = ContentLocaleState.Parse(data);
            }
            catch (Exception) { }
            failure?.Invoke(failureState);
        });
    }
}

public sealed class ContentLocaleModel : AbstractModel
{
    public ContentLocaleState Confirmed { get; internal set; }
    public bool IsBusy { get; internal set; }
    public string LastError { get; internal set; }
    protected override void OnInit() { }
}
