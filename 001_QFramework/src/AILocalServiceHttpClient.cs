/*
 * Coroutine HTTP client for the local service, with JSON shapes for the /health and /memory/token
 * replies. Both public calls go through one generic SendJson. SendJson builds a UnityWebRequest
 * from the base URL, can attach a JSON body and a bearer token, and reports a success flag, the
 * parsed object and an error text through a callback. Callers yield the returned enumerator and
 * take results from that callback.
 */
using System.Text;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;

[System.Serializable]
public class AILocalServiceSimpleResponse
{
    public int code;
    public string message;
}

[System.Serializable]
public class AILocalServiceHealthResponse
{
    public bool success;
    public AILocalServiceHealthData data;
}

[System.Serializable]
public class AILocalServiceHealthData
{
    public string status;
    public string database;
    public string embedding_provider;
    public string fallback_reason;
    public string execution_provider;
}

public class AILocalServiceHttpClient
{
    private readonly string mBaseUrl;
    private readonly int mTimeoutSeconds;

    public AILocalServiceHttpClient(string baseUrl, int timeoutSeconds)
    {
        mBaseUrl = (baseUrl ?? string.Empty).TrimEnd('/');
        mTimeoutSeconds = Mathf.Max(1, timeoutSeconds);
    }

    public string BaseUrl
    {
        get { return mBaseUrl; }
    }

    public System.Collections.IEnumerator Health(System.Action<bool, AILocalServiceHealthResponse, string> onComplete)
    {
        yield return SendJson("GET", "/health", null, string.Empty, onComplete);
    }

    public System.Collections.IEnumerator PostMemoryToken(string accessToken, System.Action<bool, AILocalServiceSimpleResponse, string> onComplete)
    {
        // An empty anonymous object serializes to "{}", so the POST has an empty JSON body and the
        // token travels only in the Authorization header.
        yield return SendJson("POST", "/memory/token", new { }, accessToken, onComplete);
    }

    private System.Collections.IEnumerator SendJson<T>(string method, string path, object payload, string accessToken, System.Action<bool, T, string> onComplete)
    {
        // An empty base URL fails at once with a fixed error code, and no request is sent.
        if (string.IsNullOrEmpty(mBaseUrl))
        {
            if (onComplete != null)
            {
                onComplete(false, default(T), "local_service_base_url_empty");
            }
            yield break;
        }

        var url = mBaseUrl + path;
        using (var request = new UnityWebRequest(url, method))
        {
            request.downloadHandler = new DownloadHandlerBuffer();
            request.timeout = mTimeoutSeconds;

            if (payload != null)
            {
                var json = JsonConvert.SerializeObject(payload);
                var bytes = Encoding.UTF8.GetBytes(json);
                request.uploadHandler = new UploadHandlerRaw(bytes);
                request.SetRequestHeader("Content-Type", "application/json; charset=utf-8");
            }

            if (!string.IsNullOrEmpty(accessToken))
            {
                request.SetRequestHeader("Authorization", "Bearer " + accessToken);
            }

            yield return request.SendWebRequest();

            // The body is read before the result check so that a failed call can report the
            // server's own message.
            var body = request.downloadHandler != null ? request.downloadHandler.text : string.Empty;
            if (request.result != UnityWebRequest.Result.Success)
            {
                // The response body is preferred over Unity's generic error text whenever the body
                // is non-empty.
                var error = string.IsNullOrEmpty(body) ? request.error : body;
                if (onComplete != null)
                {
                    onComplete(false, default(T), error);
                }
                yield break;
            }

            try
            {
                // Success only means the request completed and the body parsed; callers still have
                // to check the parsed object and its fields.
                var parsed = JsonConvert.DeserializeObject<T>(body);
                if (onComplete != null)
                {
                    onComplete(true, parsed, string.Empty);
                }
            }
            catch (System.Exception exception)
            {
                // A 2xx reply whose body does not fit T is reported as a failure carrying the
                // parse exception message.
                if (onComplete != null)
                {
                    onComplete(false, default(T), "local_service_response_parse_failed: " + exception.Message);
                }
            }
        }
    }
}
