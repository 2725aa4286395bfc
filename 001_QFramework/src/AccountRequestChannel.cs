/*
 * Wraps a transport channel so that authenticated requests carry the current access token and
 * recover once from an unauthorized reply. Each request is bound to the account epoch at send
 * time. Its current check covers cancellation and, for authenticated requests, the blocked state,
 * and it runs before each send and in every callback. Authenticated requests first ask the refresh
 * coordinator for usable access and then send. A 401 then triggers one forced refresh and, for GET
 * or opted-in requests, one resend.
 */
using System;
using UnityEngine;

public sealed class AccountRequestChannel : IRequestChannel
{
    private readonly IRequestChannel mTransport;
    private readonly AccountSessionModel mSession;
    private readonly AccountRefreshCoordinator mRefresh;
    private readonly string mEndpoint;

    public AccountRequestChannel(IRequestChannel transport, AccountSessionModel session, AccountRefreshCoordinator refresh, string endpoint)
    {
        mTransport = transport;
        mSession = session;
        mRefresh = refresh;
        mEndpoint = endpoint;
    }

    public void Send(AIRuntimeDriver runner, ChannelRequest request, Action<ChannelResponse> onSuccess, Action<ChannelResponse> onError)
    {
        if (request == null)
        {
            onError?.Invoke(AccountRefreshCoordinator.Failure(LanKit.GetLan("auth.requestEmpty", "请求不能为空。")));
            return;
        }
        long epoch = mSession.AccountEpoch;
        // A request counts as authenticated if it requires auth or builds its body from the token.
        bool authenticated = request.RequireAuth || request.BuildAuthenticatedBody != null;
        Func<bool> current = () =>
            mRefresh.IsCurrent(epoch, mEndpoint)
            && (!authenticated || !mSession.RequestsBlocked)
            && !(request.IsCancelled?.Invoke() ?? false);
        Action<ChannelResponse> fail = error => onError?.Invoke(error);
        if (!current())
        {
            fail(AccountRefreshCoordinator.Failure(LanKit.GetLan("auth.requestCancelled", "请求已取消或登录会话已变化。")));
            return;
        }
        if (!authenticated)
        {
            // Unauthenticated requests skip refresh entirely; a result that arrives after the
            // session changed becomes a session-changed failure.
            mTransport.Send(
                runner,
                Copy(request, current, null),
                response =>
                {
                    if (current())
                    {
                        onSuccess?.Invoke(response);
                        return;
                    }
                    fail(AccountRefreshCoordinator.Failure(LanKit.GetLan("auth.sessionChanged", "登录会话已变化，请重试。")));
                },
                response => fail(current() ? response : AccountRefreshCoordinator.Failure(LanKit.GetLan("auth.sessionChanged", "登录会话已变化，请重试。"))));
            return;
        }

        // Declared before it is assigned so the lambda can call itself for the single retry.
        Action<bool> send = null;
        send = retried =>
        {
            if (!current())
            {
                fail(AccountRefreshCoordinator.Failure(LanKit.GetLan("auth.requestCancelled", "请求已取消或登录会话已变化。")));
                return;
            }
            // Captured before sending, so a forced refresh can tell whether credentials changed
            // while this request was out and reuse the newer token.
            long revision = mSession.CredentialRevision;
            var authenticatedRequest = Copy(request, current, mSession.AccessToken);
            mTransport.Send(runner, authenticatedRequest, response =>
            {
                if (current())
                {
                    onSuccess?.Invoke(response);
                    return;
                }
                fail(AccountRefreshCoordinator.Failure(LanKit.GetLan("auth.sessionChanged", "登录会话已变化，请重试。")));
            }, response =>
            {
                if (!current())
                {
                    fail(AccountRefreshCoordinator.Failure(LanKit.GetLan("auth.requestCancelled", "请求已取消或登录会话已变化。")));
                    return;
                }
                // Only the first unauthorized reply triggers a refresh; a retried request, or any
                // other error, is reported as it is.
                if (retried || !AccountRefreshCoordinator.IsUnauthorized(response))
                {
                    fail(response);
                    return;
                }
                mRefresh.EnsureAccess(epoch, revision, mEndpoint, true, refreshError =>
                {
                    if (refreshError != null)
                    {
                        fail(refreshError);
                        return;
                    }
                    if (!current())
                    {
                        fail(AccountRefreshCoordinator.Failure(LanKit.GetLan("auth.requestCancelled", "请求已取消或登录会话已变化。")));
                        return;
                    }
                    // Only GET requests and requests marked RetryAfterRefresh are resent; others
                    // fail with a message asking the user to check the result before retrying.
                    if (request.Method == AIHttpMethod.Get || request.RetryAfterRefresh)
                    {
                        send(true);
                        return;
                    }
                    fail(AccountRefreshCoordinator.Failure(LanKit.GetLan("auth.recoveredRetry", "登录已恢复，本次操作未自动重发，请确认结果后重试。")));
                });
            });
        };
        // The first check is not forced: a fresh token proceeds at once, and a stale one is
        // refreshed first.
        mRefresh.EnsureAccess(epoch, mSession.CredentialRevision, mEndpoint, false, error =>
        {
            if (error != null)
            {
                fail(error);
                return;
            }
            send(false);
        });
    }

    /// <summary>
    /// The copy rebuilds the body from the given token when BuildAuthenticatedBody is set, and ties
    /// IsCancelled to the current check so the transport sees session changes and cancellation.
    /// </summary>
    private static ChannelRequest Copy(ChannelRequest source, Func<bool> current, string token)
    {
        return new ChannelRequest
        {
            Path = source.Path,
            Method = source.Method,
            Body = source.BuildAuthenticatedBody != null ? source.BuildAuthenticatedBody(token) : source.Body,
            RequireAuth = source.RequireAuth,
            ContentType = source.ContentType,
            TimeoutSeconds = source.TimeoutSeconds,
            ExtraHeaders = source.ExtraHeaders,
            SuppressBodyLogging = source.SuppressBodyLogging,
            RetryAfterRefresh = source.RetryAfterRefresh,
            IsCancelled = () => !current()
        };
    }
}
