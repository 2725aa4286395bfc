/*
 * Runs a background loop on AIRuntimeDriver that sends the session model's queued revocations with
 * backoff, and lazily builds the refresh coordinator from the backend config, the device id and
 * the auth API. OnDeinit sets mStopping, which ends the loop and stops it from being restarted.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using QFramework;
using UnityEngine;

public sealed class AccountSessionSystem : AbstractSystem
{
    AccountRefreshCoordinator mRefresh;
    bool mStopping;
    bool mRevocationsRunning;

    public AccountRefreshCoordinator Refresh
    {
        get
        {
            if (mRefresh == null) InitializeRefresh();
            return mRefresh;
        }
    }

    protected override void OnInit()
    {
        if (mRefresh == null) InitializeRefresh();
        WakeRevocations();
    }

    /// <summary>
    /// mRevocationsRunning keeps to a single loop; it is not started after shutdown begins.
    /// </summary>
    public void WakeRevocations()
    {
        if (mRevocationsRunning || mStopping) return;
        mRevocationsRunning = true;
        AIRuntimeDriver.CreateIfNeeded();
        AIRuntimeDriver.Instance.Run(ProcessRevocations());
    }

    IEnumerator ProcessRevocations()
    {
        while (!mStopping)
        {
            var session = this.GetModel<AccountSessionModel>();
            // Iterates over a copy because CompleteRevocation removes entries from the live list.
            foreach (var pending in session.Revocations.ToArray())
            {
                if (mStopping) yield break;
                // Entries flagged for attention, or not yet due, are skipped until a later pass.
                if (pending.RequiresAttention ||
                    pending.RetryAt > DateTimeOffset.UtcNow.ToUnixTimeSeconds()) continue;
                // Non-HTTPS or malformed endpoints are flagged once and saved, so they are never
                // sent.
                if (!Uri.TryCreate(pending.Endpoint, UriKind.Absolute, out var endpoint) ||
                    endpoint.Scheme != Uri.UriSchemeHttps)
                {
                    pending.RequiresAttention = true;
                    session.SaveRevocations();
                    continue;
                }
                var done = false;
                var revoked = false;
                var api = new AccountHostedApi(new HttpRequestChannel(pending.Endpoint));
                api.Revoke(AIRuntimeDriver.Instance, pending, ok =>
                {
                    revoked = ok;
                    done = true;
                });
                while (!done && !mStopping) yield return null;
                if (mStopping) yield break;
                if (revoked) session.CompleteRevocation(pending);
                else
                {
                    pending.Attempts++;
                    // Backoff doubles from 10 seconds: attempt 1 waits 10, attempt 5 waits 160,
                    // and attempt 6 gives 320, capped to 300. Attempts are then held at 6.
                    pending.RetryAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + Math.Min(
                        300,
                        5 * (1 << Math.Min(pending.Attempts, 6)));
                    pending.Attempts = Math.Min(pending.Attempts, 6);
                    session.SaveRevocations();
                }
            }
            // Rescans every 2 real-time seconds, unaffected by time scale.
            yield return new WaitForSecondsRealtime(2);
        }
        mRevocationsRunning = false;
    }

    void InitializeRefresh()
    {
        var session = this.GetModel<AccountSessionModel>();
        mRefresh = new AccountRefreshCoordinator(session,
            () => this.GetModel<AIBackendConfigModel>().Http.BackendBaseUrl,
            () => DeviceIdentityUtility.GetStableDeviceId(this.GetUtility<ISettingStorage>()),
            (request, success, failure) =>
            {
                var http = this.GetModel<AIBackendConfigModel>().Http;
                var api = new AccountAuthApi(new HttpRequestChannel(http.BackendBaseUrl), http);
                AIRuntimeDriver.CreateIfNeeded();
                api.Refresh(AIRuntimeDriver.Instance, request, success, failure);
            },
            error =>
            {
                // A failed refresh clears the whole session and raises the token-expired event
                // with the status and error.
                session.Clear();
                this.SendEvent(new AccountTokenExpiredEvent
                {
                    StatusCode = error.StatusCode,
                    Reason = error.Error,
                    ResponseText = string.Empty
                });
            }, null);
    }

    protected override void OnDeinit()
    {
        mStopping = true;
        mRefresh?.Dispose();
    }
}
