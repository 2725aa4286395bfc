/*
 * Client for the game mail endpoints: listing, fetching one mail, and batch claim or delete. Every
 * call goes through Send, which parses the reply with date parsing disabled and requires code 200
 * with an object data field. Send then hands data to a per-endpoint validator, and any of the
 * listed parse or validation exceptions becomes an INVALID_RESPONSE error instead of a result.
 * Failed transport responses go through ParseError, which extracts a server error code and a
 * Retry-After delay. The validators throw FormatException on the first structural deviation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public sealed class GameMailApi
{
    private readonly IRequestChannel mChannel;
    private readonly float mTimeout;

    public GameMailApi(IRequestChannel channel, float timeout)
    {
        mChannel = channel;
        mTimeout = timeout;
    }

    /// <summary>
    /// The list is accepted only if items is a JSON array of at most 100 mails, summary exists and
    /// its mailCount equals the item count, and serverTime parses as a date. Every mail must also
    /// pass the summary checks with a unique mailId.
    /// </summary>
    public void List(AIRuntimeDriver runner, Action<GameMailList> success, Action<GameMailError> fail)
    {
        Send(runner, "/game/mail/list", null, data =>
        {
            GameMailList result = data.ToObject<GameMailList>();
            if (!(data["items"] is JArray items) || result.summary == null || result.items.Count > 100 || result.summary.mailCount != result.items.Count || !DateTimeOffset.TryParse(result.serverTime, out _))
                throw new FormatException();
            HashSet<string> mailIds = new HashSet<string>();
            foreach (JObject mail in items)
            {
                ValidateMail(mail, false);
                if (!mailIds.Add((string)mail["mailId"])) throw new FormatException();
            }
            return result;
        }, success, fail);
    }

    /// <summary>
    /// The id is URL-escaped into the path, and the returned mail must carry that same id, so a
    /// reply for a different mail is rejected.
    /// </summary>
    public void Detail(AIRuntimeDriver runner, string id, Action<GameMailDetailResponse> success, Action<GameMailError> fail)
    {
        Send(runner, "/game/mail/messages/" + Uri.EscapeDataString(id), null, data =>
        {
            if (!(data["mail"] is JObject mail)) throw new FormatException();
            ValidateMail(mail, true);
            if ((string)mail["mailId"] != id) throw new FormatException();
            return data.ToObject<GameMailDetailResponse>();
        }, success, fail);
    }

    /// <summary>
    /// A request that fails ValidRequest is rejected locally with status 400 and INVALID_ARGUMENT,
    /// without a network call. The operation name also serves as the final path segment.
    /// </summary>
    public void Execute(AIRuntimeDriver runner, GameMailPendingRequest pending, Action<GameMailBatch> success, Action<GameMailError> fail)
    {
        if (!ValidRequest(pending))
        {
            fail(new GameMailError { Status = 400, Code = "INVALID_ARGUMENT" });
            return;
        }
        JObject body = new JObject { ["requestId"] = pending.RequestId, ["mailIds"] = new JArray(pending.MailIds) };
        if (pending.Operation == "delete") body["onlyIfRead"] = pending.OnlyIfRead;
        Send(runner, "/game/mail/messages/" + pending.Operation, body, data =>
        {
            GameMailBatch batch = data.ToObject<GameMailBatch>();
            // Ids go into a set, so duplicates in the request collapse: for [a, a, b] the server
            // must report requestedCount 2 and exactly 2 results. Each result removes its id from
            // the set, so a repeated or unrequested id throws.
            HashSet<string> remaining = new HashSet<string>(pending.MailIds, StringComparer.Ordinal);
            if (batch.requestId != pending.RequestId || batch.results == null || batch.requestedCount != remaining.Count || batch.results.Count != remaining.Count)
                throw new FormatException();
            int succeeded = 0;
            int already = 0;
            int failedCount = 0;
            foreach (GameMailResult result in batch.results)
            {
                if (result == null || !remaining.Remove(result.mailId)) throw new FormatException();
                // Results are tallied by kind. failed needs an errorCode. claimed or deleted
                // counts as succeeded and alreadyClaimed or alreadyDeleted as already processed,
                // each matched to the operation, and any other value throws.
                if (result.result == "failed")
                {
                    if (string.IsNullOrEmpty(result.errorCode)) throw new FormatException();
                    failedCount++;
                }
                else if (result.result == (pending.Operation == "claim" ? "claimed" : "deleted")) succeeded++;
                else if (result.result == (pending.Operation == "claim" ? "alreadyClaimed" : "alreadyDeleted")) already++;
                else throw new FormatException();
                // Non-failed results must have no errorCode. Claims also need a claimId, a
                // parseable claimedAt and a rewards list, and deletes need a parseable deletedAt.
                if (result.result != "failed")
                {
                    if (result.errorCode != null) throw new FormatException();
                    if (pending.Operation == "claim")
                    {
                        if (string.IsNullOrWhiteSpace(result.claimId) || !DateTimeOffset.TryParse(result.claimedAt, out _) || result.rewards == null)
                            throw new FormatException();
                    }
                    if (pending.Operation == "delete" && !DateTimeOffset.TryParse(result.deletedAt, out _)) throw new FormatException();
                }
            }
            // The server's counts must equal the tallies; for example, results claimed,
            // alreadyClaimed and failed require 1, 1 and 1.
            if (batch.succeededCount != succeeded || batch.alreadyProcessedCount != already || batch.failedCount != failedCount)
                throw new FormatException();
            return batch;
        }, success, fail);
    }

    /// <summary>
    /// Valid when RequestId parses as a GUID, Operation is claim or delete, and there are 1 to 100
    /// ids, each non-blank and at most 128 characters long.
    /// </summary>
    public static bool ValidRequest(GameMailPendingRequest p)
    {
        if (p == null || !Guid.TryParse(p.RequestId, out _)) return false;
        if (p.Operation != "claim" && p.Operation != "delete") return false;
        return p.MailIds != null && p.MailIds.Length >= 1 && p.MailIds.Length <= 100 &&
               p.MailIds.All(id => !string.IsNullOrWhiteSpace(id) && id.Length <= 128);
    }

    /// <summary>
    /// Date fields are checked as strings, which works because Send loads JSON with date parsing
    /// disabled; parsed dates would be Date tokens and fail the string check.
    /// </summary>
    private static void ValidateMail(JObject mail, bool detail)
    {
        if (mail == null || string.IsNullOrWhiteSpace((string)mail["mailId"])) throw new FormatException();
        foreach (string key in new[] { "title", "senderName", "attachmentStatus", "receivedAt", "sentAt", "expiresAt" })
            if (mail[key] == null || mail[key].Type != JTokenType.String) throw new FormatException();
        foreach (string key in new[] { "canClaim", "canDelete", "hasAttachments" })
            if (mail[key] == null || mail[key].Type != JTokenType.Boolean) throw new FormatException();
        foreach (string key in new[] { "receivedAt", "sentAt", "expiresAt" })
            if (!DateTimeOffset.TryParse((string)mail[key], out _)) throw new FormatException();
        // The reddot key must be present: a missing key fails, while explicit JSON null or an
        // object with a non-blank id passes.
        JToken reddot = mail["reddot"];
        if (reddot == null || (reddot.Type != JTokenType.Null &&
            (reddot.Type != JTokenType.Object || string.IsNullOrWhiteSpace((string)reddot["id"]))))
            throw new FormatException();
        string status = (string)mail["attachmentStatus"];
        if (status != "none" && status != "claimed" && status != "unclaimed") throw new FormatException();
        if (detail &&
            (mail["attachments"] as JArray == null || mail["body"]?.Type != JTokenType.String ||
            mail["signature"]?.Type != JTokenType.String || mail["contentLocale"]?.Type != JTokenType.String))
            throw new FormatException();
        // Detail mails allow at most 10 attachments. Each must be an object with an integer
        // quantity from 1 to int.MaxValue, a string displayName and a non-blank attachmentId.
        if (!detail) return;
        JArray attachments = (JArray)mail["attachments"];
        if (attachments.Count > 10) throw new FormatException();
        foreach (JToken attachment in attachments)
            if (!(attachment is JObject) || attachment["quantity"]?.Type != JTokenType.Integer ||
                (long)attachment["quantity"] <= 0 || (long)attachment["quantity"] > int.MaxValue ||
                attachment["displayName"]?.Type != JTokenType.String ||
                string.IsNullOrWhiteSpace((string)attachment["attachmentId"])) throw new FormatException();
    }

    private void Send<T>(AIRuntimeDriver runner, string path, JObject body, Func<JObject, T> parse,
        Action<T> success, Action<GameMailError> fail)
    {
        ChannelRequest request = new ChannelRequest
        {
            Path = path,
            Method = body == null ? AIHttpMethod.Get : AIHttpMethod.Post,
            Body = body?.ToString(Formatting.None),
            RequireAuth = true,
            TimeoutSeconds = mTimeout,
            ExtraHeaders = new Dictionary<string, string> { ["Accept"] = "application/json" },
        };
        mChannel.Send(runner, request, response =>
            {
                T value;
                // Only parse and validation failures are caught. success is called after the try,
                // so exceptions thrown by the caller's handler are not turned into
                // INVALID_RESPONSE.
                try
                {
                    JObject root;
                    using (JsonTextReader reader = new JsonTextReader(new StringReader(response.Text)) { DateParseHandling = DateParseHandling.None })
                        root = JObject.Load(reader);
                    if (((int?)root["code"]) != 200 || !(root["data"] is JObject data)) throw new FormatException();
                    value = parse(data);
                }
                catch (Exception ex) when (ex is JsonException || ex is FormatException || ex is InvalidCastException ||
                                            ex is ArgumentException || ex is NullReferenceException || ex is OverflowException)
                {
                    fail(new GameMailError { Code = "INVALID_RESPONSE", Status = response.StatusCode });
                    return;
                }
                success(value);
            }, response => fail(ParseError(response)));
    }

    /// <summary>
    /// Starts from NETWORK_ERROR with the HTTP status, or 0 for a null response. The code is
    /// replaced by data.errorCode when the body parses and has one; any failure, including a null
    /// response, keeps the default.
    /// </summary>
    public static GameMailError ParseError(ChannelResponse response)
    {
        GameMailError error = new GameMailError { Status = response != null ? response.StatusCode : 0, Code = "NETWORK_ERROR" };
        try { error.Code = (string)JObject.Parse(response.Text)["data"]?["errorCode"] ?? error.Code; }
        catch (Exception) { }
        if (response?.Headers != null)
            foreach (KeyValuePair<string, string> pair in response.Headers)
                if (string.Equals(pair.Key, "Retry-After", StringComparison.OrdinalIgnoreCase))
                {
                    // Retry-After is read as seconds or as a date: "120" gives 120, and a date 30
                    // seconds ahead gives about 30. Past dates and negative numbers clamp to 0,
                    // and NaN or infinite numbers fall through to the date parse. When several
                    // matching headers are present, the last one wins.
                    if (double.TryParse(pair.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds) &&
                        !double.IsNaN(seconds) && !double.IsInfinity(seconds))
                        error.RetryAfter = Math.Max(0, seconds);
                    else if (DateTimeOffset.TryParse(pair.Value, out DateTimeOffset retryAt))
                        error.RetryAfter = Math.Max(0, (retryAt - DateTimeOffset.UtcNow).TotalSeconds);
                }
        return error;
    }
}
