/*
 * Typed client for the memo backend endpoints: list, get, create, update, delete and confirmation
 * decisions. Each public method takes its path from AIBackendHttpConfig and passes it to Send.
 * Send posts the body as JSON with auth through IRequestChannel and unwraps the MemoApiEnvelope
 * reply. Results arrive only through the onSuccess or onError callbacks, never as return values. A
 * missing path or channel fails at once through onError with a local error.
 */
using System;
using Newtonsoft.Json;
using QFramework;

namespace QFramework.Example
{
    public sealed class MemoHttpApiClient
    {
        private readonly IRequestChannel mChannel;
        private readonly AIBackendHttpConfig mConfig;

        public MemoHttpApiClient(IRequestChannel channel, AIBackendHttpConfig config)
        {
            mChannel = channel;
            // A null config is replaced by a default one, so later reads of paths and the timeout
            // never meet null.
            mConfig = config ?? new AIBackendHttpConfig();
        }

        /// <summary>
        /// Posts an empty JSON object as the body; every endpoint here uses POST, including reads.
        /// </summary>
        public void List(
            AIRuntimeDriver runner,
            Action<MemoListResponseData> onSuccess,
            Action<MemoApiError> onError)
        {
            Send(
                runner,
                ResolveMemoPath(mConfig.MemoListApiPath, nameof(mConfig.MemoListApiPath)),
                new { },
                onSuccess,
                onError);
        }

        /// <summary>
        /// The anonymous object serializes to a single memoId property.
        /// </summary>
        public void Get(
            AIRuntimeDriver runner,
            string memoId,
            Action<MemoGetResponseData> onSuccess,
            Action<MemoApiError> onError)
        {
            Send(
                runner,
                ResolveMemoPath(mConfig.MemoGetApiPath, nameof(mConfig.MemoGetApiPath)),
                new { memoId },
                onSuccess,
                onError);
        }

        public void Create(
            AIRuntimeDriver runner,
            MemoCreateRequest request,
            Action<MemoItemResponseData> onSuccess,
            Action<MemoApiError> onError)
        {
            Send(
                runner,
                ResolveMemoPath(mConfig.MemoCreateApiPath, nameof(mConfig.MemoCreateApiPath)),
                request,
                onSuccess,
                onError);
        }

        public void Update(
            AIRuntimeDriver runner,
            MemoUpdateRequest request,
            Action<MemoItemResponseData> onSuccess,
            Action<MemoApiError> onError)
        {
            Send(
                runner,
                ResolveMemoPath(mConfig.MemoUpdateApiPath, nameof(mConfig.MemoUpdateApiPath)),
                request,
                onSuccess,
                onError);
        }

        public void Delete(
            AIRuntimeDriver runner,
            MemoDeleteRequest request,
            Action<MemoDeleteResponseData> onSuccess,
            Action<MemoApiError> onError)
        {
            Send(
                runner,
                ResolveMemoPath(mConfig.MemoDeleteApiPath, nameof(mConfig.MemoDeleteApiPath)),
                request,
                onSuccess,
                onError);
        }

        public void Confirm(
            AIRuntimeDriver runner,
            MemoConfirmationDecisionRequest request,
            Action<MemoConfirmationDecisionResponseData> onSuccess,
            Action<MemoApiError> onError)
        {
            Send(
                runner,
                ResolveMemoPath(
                    mConfig.MemoConfirmationDecisionApiPath,
                    nameof(mConfig.MemoConfirmationDecisionApiPath)),
                request,
                onSuccess,
                onError);
        }

        /// <summary>
        /// Checks the path and channel before sending. A blank path was already logged by
        /// ResolveMemoPath and is reported here as a local error to the caller.
        /// </summary>
        private void Send<TData>(
            AIRuntimeDriver runner,
            string path,
            object body,
            Action<TData> onSuccess,
            Action<MemoApiError> onError)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                onError?.Invoke(MemoApiError.LocalError("memo HTTP API path is not configured."));
                return;
            }

            if (mChannel == null)
            {
                onError?.Invoke(MemoApiError.LocalError("memo HTTP channel is not initialized."));
                return;
            }

            Send(mChannel, runner, path, body, onSuccess, onError);
        }

        /// <summary>
        /// Unwraps the reply in order: a null envelope and a non-success business code each become
        /// errors, and only then is envelope.data passed on. Any exception in that block, including
        /// one thrown by onSuccess, becomes a local deserialization error.
        /// </summary>
        private void Send<TData>(
            IRequestChannel channel,
            AIRuntimeDriver runner,
            string path,
            object body,
            Action<TData> onSuccess,
            Action<MemoApiError> onError)
        {
            if (channel == null)
            {
                onError?.Invoke(MemoApiError.LocalError("memo HTTP channel 未初始化"));
                return;
            }

            channel.Send(
                runner,
                new ChannelRequest
                {
                    Path = path,
                    Method = AIHttpMethod.Post,
                    Body = JsonConvert.SerializeObject(body ?? new { }),
                    TimeoutSeconds = ResolveTimeoutSeconds(),
                    RequireAuth = true
                },
                response =>
                {
                    try
                    {
                        var envelope = JsonConvert.DeserializeObject<MemoApiEnvelope<TData>>(response.Text);
                        if (envelope == null)
                        {
                            onError?.Invoke(MemoApiError.LocalError("memo 响应为空"));
                            return;
                        }

                        if (!ChannelResponse.IsSuccessfulBusinessCode(envelope.code))
                        {
                            onError?.Invoke(new MemoApiError(envelope.code, envelope.message));
                            return;
                        }

                        onSuccess?.Invoke(envelope.data);
                    }
                    catch (Exception exception)
                    {
                        onError?.Invoke(MemoApiError.LocalError($"memo 响应反序列化失败: {exception.Message}"));
                    }
                },
                response => onError?.Invoke(MemoApiError.FromChannelResponse(response)));
        }

        /// <summary>
        /// A timeout that is not positive falls back to 15 seconds: 0 gives 15, while 30 stays 30.
        /// </summary>
        private float ResolveTimeoutSeconds()
        {
            return mConfig.RequestTimeoutSeconds > 0f ? mConfig.RequestTimeoutSeconds : 15f;
        }

        /// <summary>
        /// Logs which config key is missing and returns empty, which Send then reports through
        /// onError; displayName is used only in that log.
        /// </summary>
        private string ResolveMemoPath(string path, string displayName)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                Miss.LogUtilits.LogError("[Memo] " + displayName + " is not configured.");
                return string.Empty;
            }

            return path;
        }
    }
}
