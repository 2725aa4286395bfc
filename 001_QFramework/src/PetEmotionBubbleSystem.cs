/*
 * Drives a timed pet emotion bubble, made of a bubble image and an emoji image. ApplySocketSticker
 * validates and normalizes both images from a socket notification, starts preloading them and
 * raises a play request event. The system handles that event itself in OnPlayRequest, which fills
 * the shared model and stamps an expiry time. Tick must be called repeatedly so an expired bubble
 * gets hidden, and a visible floating bubble suppresses and hides this one. Each model change
 * bumps Version and sends a state-changed event.
 */
using System;
using System.Collections.Generic;
using QFramework;
using UnityEngine;

public class PetEmotionBubbleSystem : AbstractSystem
{
    /// <summary>
    /// Fallback lifetime, used whenever a notification or request gives a duration of zero or less.
    /// </summary>
    private const float BubbleDisplayDurationSeconds = 4f;

    private PetEmotionBubbleModel mModel;
    private PetFloatingBubbleModel mFloatingBubbleModel;
    private AIBackendConfigModel mConfigModel;
    private RemoteImageSystem mRemoteImageSystem;
    /// <summary>
    /// Kept so OnDeinit can detach both listeners registered in OnInit.
    /// </summary>
    private IUnRegister mPlayRequestUnregister;
    private IUnRegister mFloatingBubbleStateChangedUnregister;

    protected override void OnInit()
    {
        mModel = this.GetModel<PetEmotionBubbleModel>();
        mFloatingBubbleModel = this.GetModel<PetFloatingBubbleModel>();
        mConfigModel = this.GetModel<AIBackendConfigModel>();
        mRemoteImageSystem = this.GetSystem<RemoteImageSystem>();
        var architecture = this.GetArchitecture();
        mPlayRequestUnregister = architecture.RegisterEvent<PetEmotionBubblePlayRequestEvent>(OnPlayRequest);
        mFloatingBubbleStateChangedUnregister = architecture.RegisterEvent<PetFloatingBubbleStateChangedEvent>(OnFloatingBubbleStateChanged);
    }

    protected override void OnDeinit()
    {
        mPlayRequestUnregister?.UnRegister();
        mPlayRequestUnregister = null;
        mFloatingBubbleStateChangedUnregister?.UnRegister();
        mFloatingBubbleStateChangedUnregister = null;
    }

    /// <summary>
    /// Expiry is noticed only when Tick runs, so a bubble stays up past its time until the next
    /// call. Unscaled time means changes to Time.timeScale do not stretch the display.
    /// </summary>
    public void Tick()
    {
        if (ShouldSuppressForFloatingBubble())
        {
            HideCurrentBubble();
            return;
        }

        if (!mModel.IsVisible)
        {
            return;
        }

        if (Time.unscaledTime < mModel.ExpireAtUnscaledTime)
        {
            return;
        }

        HideCurrentBubble();
    }

    /// <summary>
    /// Unlike HideCurrentBubble, this clears the model, bumps Version and emits the event even when
    /// nothing is visible, so listeners always receive a hidden state.
    /// </summary>
    public void ResetSession()
    {
        mModel.IsVisible = false;
        mModel.CurrentMessageId = string.Empty;
        mModel.CurrentRequestId = string.Empty;
        mModel.CurrentStickerId = string.Empty;
        mModel.CurrentExpressionId = string.Empty;
        mModel.CurrentBubbleId = string.Empty;
        mModel.CurrentBubbleAsset = null;
        mModel.CurrentEmojiAsset = null;
        mModel.ExpireAtUnscaledTime = 0f;
        mModel.Version++;

        this.SendEvent(new PetEmotionBubbleStateChangedEvent
        {
            IsVisible = false,
            Version = mModel.Version
        });
    }

    public void HideCurrentBubble()
    {
        // Returning early when already hidden keeps Version unchanged and stops repeated Tick or
        // suppression calls from sending duplicate events.
        if (!mModel.IsVisible)
        {
            return;
        }

        mModel.IsVisible = false;
        mModel.CurrentMessageId = string.Empty;
        mModel.CurrentRequestId = string.Empty;
        mModel.CurrentStickerId = string.Empty;
        mModel.CurrentExpressionId = string.Empty;
        mModel.CurrentBubbleId = string.Empty;
        mModel.CurrentBubbleAsset = null;
        mModel.CurrentEmojiAsset = null;
        mModel.ExpireAtUnscaledTime = 0f;
        mModel.Version++;

        this.SendEvent(new PetEmotionBubbleStateChangedEvent
        {
            IsVisible = false,
            Version = mModel.Version
        });
    }

    public void ApplySocketSticker(PetEmotionBubbleStickerNotification notification)
    {
        if (notification == null)
        {
            return;
        }

        var bubbleAsset = NormalizeAsset(notification.BubbleImage, notification.BubbleId);
        // The emoji id falls back to ExpressionId when StickerId is blank. NormalizeAsset uses
        // this id only if the asset's own asset_id is blank.
        var emojiAsset = NormalizeAsset(notification.StickerImage, string.IsNullOrWhiteSpace(notification.StickerId) ? notification.ExpressionId : notification.StickerId);
        // Both images are required. If either is missing, lacks a usable id or has no valid http
        // url, the notification is dropped without any event.
        if (bubbleAsset == null || emojiAsset == null)
        {
            return;
        }

        if (mRemoteImageSystem != null)
        {
            // The preload call is not awaited, so the play request below is sent right after the
            // preload starts.
            mRemoteImageSystem.PreloadAsync(new List<RemoteImageAsset> { bubbleAsset, emojiAsset });
        }

        this.SendEvent(new PetEmotionBubblePlayRequestEvent
        {
            MessageId = notification.MessageId,
            RequestId = notification.RequestId,
            StickerId = notification.StickerId,
            ExpressionId = notification.ExpressionId,
            BubbleId = notification.BubbleId,
            BubbleAsset = bubbleAsset,
            EmojiAsset = emojiAsset,
            DurationSeconds = notification.DurationSeconds > 0f ? notification.DurationSeconds : BubbleDisplayDurationSeconds
        });
    }

    private void OnFloatingBubbleStateChanged(PetFloatingBubbleStateChangedEvent e)
    {
        if (ShouldSuppressForFloatingBubble())
        {
            HideCurrentBubble();
        }
    }

    /// <summary>
    /// While the floating bubble is visible, requests are discarded rather than queued. A new
    /// request overwrites any bubble still showing and restarts its timer. For example, a duration
    /// of 0 at unscaled time 10 gives an expiry of 14.
    /// </summary>
    private void OnPlayRequest(PetEmotionBubblePlayRequestEvent e)
    {
        if (ShouldSuppressForFloatingBubble())
        {
            return;
        }

        mModel.CurrentMessageId = e.MessageId ?? string.Empty;
        mModel.CurrentRequestId = e.RequestId ?? string.Empty;
        mModel.CurrentStickerId = e.StickerId ?? string.Empty;
        mModel.CurrentExpressionId = e.ExpressionId ?? string.Empty;
        mModel.CurrentBubbleId = e.BubbleId ?? string.Empty;
        mModel.CurrentBubbleAsset = e.BubbleAsset;
        mModel.CurrentEmojiAsset = e.EmojiAsset;
        mModel.IsVisible = true;
        // The duration is checked again here because senders other than ApplySocketSticker skip
        // its defaulting.
        var durationSeconds = e.DurationSeconds > 0f ? e.DurationSeconds : BubbleDisplayDurationSeconds;
        mModel.ExpireAtUnscaledTime = Time.unscaledTime + durationSeconds;
        mModel.Version++;

        this.SendEvent(new PetEmotionBubbleStateChangedEvent
        {
            IsVisible = true,
            Version = mModel.Version
        });
    }

    private bool ShouldSuppressForFloatingBubble()
    {
        // A missing floating bubble model counts as not visible.
        return mFloatingBubbleModel != null && mFloatingBubbleModel.IsVisible;
    }

    private RemoteImageAsset NormalizeAsset(RemoteImageAsset asset, string fallbackAssetId)
    {
        if (asset == null)
        {
            return null;
        }

        var assetId = string.IsNullOrWhiteSpace(asset.asset_id)
            ? fallbackAssetId ?? string.Empty
            : asset.asset_id;

        var url = NormalizeAssetUrl(asset.url);
        // Relative urls are resolved first. A url like "img/a.png" passes only if a backend base
        // url turns it into an absolute http url.
        if (string.IsNullOrWhiteSpace(assetId) || !RemoteImageUrlUtility.IsValidHttpUrl(url))
        {
            return null;
        }

        return new RemoteImageAsset
        {
            asset_id = assetId,
            variant = asset.variant ?? string.Empty,
            url = url,
            version = Math.Max(0, asset.version)
        };
    }

    private string NormalizeAssetUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return string.Empty;
        }

        if (RemoteImageUrlUtility.IsValidHttpUrl(url))
        {
            return url;
        }

        // If the config or its Http section is missing, the url is returned unchanged, and
        // NormalizeAsset then rejects a relative one.
        var baseUrl = mConfigModel?.Http?.BackendBaseUrl;
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            return url;
        }

        if (Uri.TryCreate(baseUrl, UriKind.Absolute, out var backendBaseUri)
            && Uri.TryCreate(backendBaseUri, url, out var normalized))
        {
            return normalized.AbsoluteUri;
        }

        // This fallback runs when the base cannot be parsed as an absolute Uri. It joins the two
        // parts with exactly one slash, so "host/api/" and "a.png" give "host/api/a.png".
        var suffix = url.StartsWith("/", StringComparison.Ordinal) ? url : "/" + url;
        return baseUrl.TrimEnd('/') + suffix;
    }
}
