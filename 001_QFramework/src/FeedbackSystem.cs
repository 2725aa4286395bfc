/*
 * Validates and normalizes user feedback, stamps it with a generated id, the app version and the
 * channel, and submits it through a FeedbackApi built from the current backend config. A single
 * flag allows one submission at a time. It is set just before sending and cleared in both the
 * success and error callbacks. Business-code failures in a delivered response are reported as
 * errors.
 */
using System;
using QFramework;
using UnityEngine;

public class FeedbackSystem : AbstractSystem
{
    public const string TypeBug = "bug";
    public const string TypeSuggestion = "suggestion";
    public const string TypeAccount = "account";

    private bool mIsSubmitting;

    public bool IsSubmitting => mIsSubmitting;

    protected override void OnInit()
    {
        AIRuntimeDriver.CreateIfNeeded();
    }

    /// <summary>
    /// Rejects a call while another is in flight and rejects content that is null or blank after
    /// trimming. Both checks run before the flag is set, so these early exits leave it false.
    /// </summary>
    public void Submit(string feedbackType, string content, string email, Action<FeedbackSubmitResponse> onSuccess, Action<string> onError)
    {
        if (mIsSubmitting)
        {
            onError?.Invoke("反馈提交中，请稍后");
            return;
        }

        string normalizedType = NormalizeFeedbackType(feedbackType);
        string normalizedContent = content != null ? content.Trim() : string.Empty;
        string normalizedEmail = email != null ? email.Trim() : string.Empty;
        if (string.IsNullOrWhiteSpace(normalizedContent))
        {
            onError?.Invoke("反馈内容不能为空");
            return;
        }

        FeedbackSubmitRequest request = new FeedbackSubmitRequest
        {
            feedbackType = normalizedType,
            content = normalizedContent,
            email = normalizedEmail,
            feedbackId = CreateFeedbackId(),
            appVersion = Application.version,
            channel = AppChannelRuntime.Channel,
            attachments = new FeedbackAttachmentDto[0],
        };

        mIsSubmitting = true;
        FeedbackApi api = CreateApiWithCurrentConfig();
        // FeedbackApi reports a missing API path through the error callback, which also clears the
        // flag.
        api.Submit(AIRuntimeDriver.Instance, request, response =>
        {
            mIsSubmitting = false;
            if (!IsBusinessSuccess(response, out string error))
            {
                onError?.Invoke(error);
                return;
            }

            onSuccess?.Invoke(response);
        }, error =>
        {
            mIsSubmitting = false;
            onError?.Invoke(error);
        });
    }

    private FeedbackApi CreateApiWithCurrentConfig()
    {
        AIBackendConfigModel backendConfigModel = this.GetModel<AIBackendConfigModel>();
        return new FeedbackApi(AIChannelFactory.CreateBackendHttpChannel(), backendConfigModel != null ? backendConfigModel.Http : null);
    }

    /// <summary>
    /// Matches suggestion or account case-insensitively; anything else, including null or unknown
    /// text, becomes bug. Example: "Suggestion" gives suggestion, and "crash" gives bug.
    /// </summary>
    private static string NormalizeFeedbackType(string feedbackType)
    {
        if (string.Equals(feedbackType, TypeSuggestion, StringComparison.OrdinalIgnoreCase))
        {
            return TypeSuggestion;
        }

        if (string.Equals(feedbackType, TypeAccount, StringComparison.OrdinalIgnoreCase))
        {
            return TypeAccount;
        }

        return TypeBug;
    }

    /// <summary>
    /// The id is fb_, then the UTC time as yyyyMMdd_HHmmss, an underscore, and 8 hex characters
    /// from a new GUID.
    /// </summary>
    private static string CreateFeedbackId()
    {
        string timestamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
        string random = Guid.NewGuid().ToString("N").Substring(0, 8);
        return "fb_" + timestamp + "_" + random;
    }

    /// <summary>
    /// A null response or an unaccepted code fails. The error text is the server message when
    /// present, otherwise a fixed text.
    /// </summary>
    private static bool IsBusinessSuccess(FeedbackSubmitResponse response, out string error)
    {
        if (response == null)
        {
            error = "反馈提交响应为空";
            return false;
        }

        if (!ChannelResponse.IsSuccessfulBusinessCode(response.code))
        {
            error = !string.IsNullOrWhiteSpace(response.message) ? response.message : "反馈提交失败";
            return false;
        }

        error = string.Empty;
        return true;
    }
}
