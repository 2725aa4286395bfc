/*
 * Wraps the account endpoints of the backend. Each method that takes a request object first
 * rejects a null one through onError. It then serializes the request with Newtonsoft.Json into a
 * POST ChannelRequest, taking the path and timeout from the shared config. The request goes out
 * through the channel, and the response text comes back as a typed response. Channel failures
 * reach callers as a string through ChannelResponse.GetErrorMessage, except in Refresh, which
 * hands back the raw ChannelResponse. Register and the two login calls add hosted-protocol
 * headers, suppress body logging, and stamp the parsed data with the Unix second the request
 * began.
 */
using System;

public class AccountAuthApi
{
    /// <summary>
    /// Transport shared by every call. The constructor stores it without a null check, so a null
    /// channel only fails on the first send.
    /// </summary>
    private readonly IRequestChannel mChannel;
    /// <summary>
    /// Supplies every endpoint path and the RequestTimeoutSeconds applied to all requests except
    /// the revoke call in the hosted API.
    /// </summary>
    private readonly AIBackendHttpConfig mConfig;
    public AccountAuthApi(IRequestChannel channel, AIBackendHttpConfig config)
    {
        mChannel = channel;
        mConfig = config;
    }

    /// <summary>
    /// Sends an unauthenticated registration. onSuccess gets whatever the server returned,
    /// including a non-success code, so callers must inspect parsed.code themselves.
    /// </summary>
    public void Register(AIRuntimeDriver runner, AccountRegisterRequest request, Action<AccountRegisterResponse> onSuccess, Action<string> onError)
    {
        if (request == null)
        {
            onError?.Invoke("注册请求不能为空");
            return;
        }

        // Taken before the send, in Unix seconds, which is the same unit as the expires_in and
        // refresh_expires_in fields of the returned data.
        long requestStartedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var body = Newtonsoft.Json.JsonConvert.SerializeObject(request);
        // The body carries the password, so body logging is suppressed. RequireAuth is false, so
        // no session is attached.
        var payload = new ChannelRequest
        {
            Path = mConfig.RegisterApiPath,
            ExtraHeaders = AccountHostedProtocol.Headers(),
            SuppressBodyLogging = true,
            Method = AIHttpMethod.Post,
            Body = body,
            TimeoutSeconds = mConfig.RequestTimeoutSeconds,
            RequireAuth = false
        };

        mChannel.Send(runner, payload, response =>
        {
            try
            {
                var parsed = Newtonsoft.Json.JsonConvert.DeserializeObject<AccountRegisterResponse>(response.Text);
                // Empty response text deserializes to null and an error reply may omit data, hence
                // the two null checks. The stamp is only written when data exists.
                if (parsed?.data != null) parsed.data.RequestStartedAt = requestStartedAt;
                // onSuccess runs inside the try, so an exception thrown by the callback is caught
                // and reported through onError as a format error.
                onSuccess?.Invoke(parsed);
            }
            catch (Exception)
            {
                // The exception text is deliberately dropped here, unlike most other methods in
                // this class, which append ex.Message.
                onError?.Invoke("注册响应格式无效，请稍后重试。");
            }
        }, errorResponse =>
        {
            onError?.Invoke(ChannelResponse.GetErrorMessage(errorResponse));
        });
    }

    /// <summary>
    /// Differs from the four-argument overload only in that the caller chooses whether the channel
    /// attaches the session, and in the wording of the null-request message.
    /// </summary>
    public void SendPhoneCode(
        AIRuntimeDriver runner,
        AccountPhoneCodeSendRequest request,
        bool requireAuth,
        Action<AccountPhoneCodeSendResponse> onSuccess,
        Action<string> onError
    )
    {
        if (request == null)
        {
            onError?.Invoke("手机验证码请求不能为空");
            return;
        }

        var body = Newtonsoft.Json.JsonConvert.SerializeObject(request);
        var payload = new ChannelRequest
        {
            Path = mConfig.PhoneCodeSendApiPath,
            Method = AIHttpMethod.Post,
            Body = body,
            TimeoutSeconds = mConfig.RequestTimeoutSeconds,
            RequireAuth = requireAuth
        };

        mChannel.Send(runner, payload, response =>
        {
            try
            {
                var parsed = Newtonsoft.Json.JsonConvert.DeserializeObject<AccountPhoneCodeSendResponse>(response.Text);
                onSuccess?.Invoke(parsed);
            }
            catch (Exception ex)
            {
                onError?.Invoke($"手机验证码响应反序列化失败: {ex.Message}");
            }
        }, errorResponse =>
        {
            onError?.Invoke(ChannelResponse.GetErrorMessage(errorResponse));
        });
    }

    /// <summary>
    /// Always sends unauthenticated. A successful reply may include data.cooldown_seconds.
    /// </summary>
    public void SendPhoneCode(AIRuntimeDriver runner, AccountPhoneCodeSendRequest request, Action<AccountPhoneCodeSendResponse> onSuccess, Action<string> onError)
    {
        if (request == null)
        {
            onError?.Invoke("验证码请求不能为空");
            return;
        }

        var body = Newtonsoft.Json.JsonConvert.SerializeObject(request);
        var payload = new ChannelRequest
        {
            Path = mConfig.PhoneCodeSendApiPath,
            Method = AIHttpMethod.Post,
            Body = body,
            TimeoutSeconds = mConfig.RequestTimeoutSeconds,
            RequireAuth = false
        };

        mChannel.Send(runner, payload, response =>
        {
            try
            {
                var parsed = Newtonsoft.Json.JsonConvert.DeserializeObject<AccountPhoneCodeSendResponse>(response.Text);
                onSuccess?.Invoke(parsed);
            }
            catch (Exception ex)
            {
                onError?.Invoke($"验证码响应反序列化失败: {ex.Message}");
            }
        }, errorResponse =>
        {
            onError?.Invoke(ChannelResponse.GetErrorMessage(errorResponse));
        });
    }

    /// <summary>
    /// The email-code response type has no data field, so no cooldown value is available to the
    /// caller.
    /// </summary>
    public void SendEmailCode(
        AIRuntimeDriver runner,
        AccountEmailCodeSendRequest request,
        Action<AccountEmailCodeSendResponse> onSuccess,
        Action<string> onError
    )
    {
        if (request == null)
        {
            onError?.Invoke("验证码请求不能为空");
            return;
        }

        var body = Newtonsoft.Json.JsonConvert.SerializeObject(request);
        var payload = new ChannelRequest
        {
            Path = mConfig.EmailCodeSendApiPath,
            Method = AIHttpMethod.Post,
            Body = body,
            TimeoutSeconds = mConfig.RequestTimeoutSeconds,
            RequireAuth = false
        };

        mChannel.Send(runner, payload, response =>
        {
            try
            {
                var parsed = Newtonsoft.Json.JsonConvert.DeserializeObject<AccountEmailCodeSendResponse>(response.Text);
                onSuccess?.Invoke(parsed);
            }
            catch (Exception ex)
            {
                onError?.Invoke($"验证码响应反序列化失败: {ex.Message}");
            }
        }, errorResponse =>
        {
            onError?.Invoke(ChannelResponse.GetErrorMessage(errorResponse));
        });
    }

    /// <summary>
    /// Unauthenticated reset by email; the server is expected to check the verification code
    /// carried in the body.
    /// </summary>
    public void ResetPasswordByEmail(
        AIRuntimeDriver runner,
        AccountResetPasswordByEmailRequest request,
        Action<AccountResetPasswordByEmailResponse> onSuccess,
        Action<string> onError
    )
    {
        if (request == null)
        {
            onError?.Invoke("重置密码请求不能为空");
            return;
        }

        var body = Newtonsoft.Json.JsonConvert.SerializeObject(request);
        var payload = new ChannelRequest
        {
            Path = mConfig.ResetPasswordByEmailApiPath,
            Method = AIHttpMethod.Post,
            Body = body,
            TimeoutSeconds = mConfig.RequestTimeoutSeconds,
            RequireAuth = false
        };

        mChannel.Send(runner, payload, response =>
        {
            try
            {
                var parsed = Newtonsoft.Json.JsonConvert.DeserializeObject<AccountResetPasswordByEmailResponse>(response.Text);
                onSuccess?.Invoke(parsed);
            }
            catch (Exception ex)
            {
                onError?.Invoke($"重置密码响应反序列化失败: {ex.Message}");
            }
        }, errorResponse =>
        {
            onError?.Invoke(ChannelResponse.GetErrorMessage(errorResponse));
        });
    }

    /// <summary>
    /// Its response keeps data as a plain object, so any payload arrives as an untyped JSON value.
    /// </summary>
    public void ResetPasswordByPhone(
        AIRuntimeDriver runner,
        AccountResetPasswordByPhoneRequest request,
        Action<AccountResetPasswordByPhoneResponse> onSuccess,
        Action<string> onError
    )
    {
        if (request == null)
        {
            onError?.Invoke("手机号重置密码请求不能为空");
            return;
        }

        var body = Newtonsoft.Json.JsonConvert.SerializeObject(request);
        var payload = new ChannelRequest
        {
            Path = mConfig.ResetPasswordByPhoneApiPath,
            Method = AIHttpMethod.Post,
            Body = body,
            TimeoutSeconds = mConfig.RequestTimeoutSeconds,
            RequireAuth = false
        };

        mChannel.Send(runner, payload, response =>
        {
            try
            {
                var parsed = Newtonsoft.Json.JsonConvert.DeserializeObject<AccountResetPasswordByPhoneResponse>(response.Text);
                onSuccess?.Invoke(parsed);
            }
            catch (Exception ex)
            {
                onError?.Invoke($"手机号重置密码响应反序列化失败: {ex.Message}");
            }
        }, errorResponse =>
        {
            onError?.Invoke(ChannelResponse.GetErrorMessage(errorResponse));
        });
    }

    /// <summary>
    /// RequireAuth is true, so the channel adds the current session to the request.
    /// </summary>
    public void BindPhone(
        AIRuntimeDriver runner,
        AccountPhoneBindRequest request,
        Action<AccountPhoneBindResponse> onSuccess,
        Action<string> onError)
    {
        if (request == null)
        {
            onError?.Invoke("绑定手机号请求不能为空");
            return;
        }

        var body = Newtonsoft.Json.JsonConvert.SerializeObject(request);
        var payload = new ChannelRequest
        {
            Path = mConfig.PhoneBindApiPath,
            Method = AIHttpMethod.Post,
            Body = body,
            TimeoutSeconds = mConfig.RequestTimeoutSeconds,
            RequireAuth = true
        };

        mChannel.Send(runner, payload, response =>
        {
            try
            {
                var parsed = Newtonsoft.Json.JsonConvert.DeserializeObject<AccountPhoneBindResponse>(response.Text);
                onSuccess?.Invoke(parsed);
            }
            catch (Exception ex)
            {
                onError?.Invoke($"绑定手机号响应反序列化失败: {ex.Message}");
            }
        }, errorResponse =>
        {
            onError?.Invoke(ChannelResponse.GetErrorMessage(errorResponse));
        });
    }

    /// <summary>
    /// Authenticated like BindPhone. A successful reply carries data.unbound.
    /// </summary>
    public void UnbindPhone(
        AIRuntimeDriver runner,
        AccountPhoneUnbindRequest request,
        Action<AccountPhoneUnbindResponse> onSuccess,
        Action<string> onError)
    {
        if (request == null)
        {
            onError?.Invoke("解绑手机号请求不能为空");
            return;
        }

        var body = Newtonsoft.Json.JsonConvert.SerializeObject(request);
        var payload = new ChannelRequest
        {
            Path = mConfig.PhoneUnbindApiPath,
            Method = AIHttpMethod.Post,
            Body = body,
            TimeoutSeconds = mConfig.RequestTimeoutSeconds,
            RequireAuth = true
        };

        mChannel.Send(runner, payload, response =>
        {
            try
            {
                var parsed = Newtonsoft.Json.JsonConvert.DeserializeObject<AccountPhoneUnbindResponse>(response.Text);
                onSuccess?.Invoke(parsed);
            }
            catch (Exception ex)
            {
                onError?.Invoke($"解绑手机号响应反序列化失败: {ex.Message}");
            }
        }, errorResponse =>
        {
            onError?.Invoke(ChannelResponse.GetErrorMessage(errorResponse));
        });
    }

    /// <summary>
    /// Sends no body; only the session attached by the channel identifies what is logged out.
    /// </summary>
    public void Logout(AIRuntimeDriver runner, Action<AccountLogoutResponse> onSuccess, Action<string> onError)
    {
        var payload = new ChannelRequest
        {
            Path = mConfig.LogoutApiPath,
            Method = AIHttpMethod.Post,
            TimeoutSeconds = mConfig.RequestTimeoutSeconds,
            RequireAuth = true
        };

        mChannel.Send(runner, payload, response =>
        {
            try
            {
                var parsed = Newtonsoft.Json.JsonConvert.DeserializeObject<AccountLogoutResponse>(response.Text);
                onSuccess?.Invoke(parsed);
            }
            catch (Exception ex)
            {
                onError?.Invoke($"登出响应反序列化失败: {ex.Message}");
            }
        }, errorResponse =>
        {
            onError?.Invoke(ChannelResponse.GetErrorMessage(errorResponse));
        });
    }

    /// <summary>
    /// Same request shape as Register: hosted headers, suppressed body logging, and a start-time
    /// stamp on the returned token data.
    /// </summary>
    public void LoginByPassword(
        AIRuntimeDriver runner,
        AccountLoginPasswordRequest request,
        Action<AccountLoginPasswordResponse> onSuccess,
        Action<string> onError
    )
    {
        if (request == null)
        {
            onError?.Invoke("登录请求不能为空");
            return;
        }

        long requestStartedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var body = Newtonsoft.Json.JsonConvert.SerializeObject(request);
        var payload = new ChannelRequest
        {
            Path = mConfig.LoginPasswordApiPath,
            ExtraHeaders = AccountHostedProtocol.Headers(),
            SuppressBodyLogging = true,
            Method = AIHttpMethod.Post,
            Body = body,
            TimeoutSeconds = mConfig.RequestTimeoutSeconds,
            RequireAuth = false
        };

        mChannel.Send(runner, payload, response =>
        {
            AccountLoginPasswordResponse parsed;
            // Only deserialization is guarded. Because onSuccess is called after the try, an
            // exception in the callback propagates to the channel instead of becoming an onError
            // call.
            try { parsed = Newtonsoft.Json.JsonConvert.DeserializeObject<AccountLoginPasswordResponse>(response.Text); }
            catch (Exception) { onError?.Invoke("登录响应格式无效，请稍后重试。"); return; }
            // For example, a request started at 1700000000 with expires_in 3600 gives data
            // carrying both values, from which the caller can derive 1700003600.
            if (parsed?.data != null) parsed.data.RequestStartedAt = requestStartedAt;
            onSuccess?.Invoke(parsed);
        }, errorResponse =>
        {
            onError?.Invoke(ChannelResponse.GetErrorMessage(errorResponse));
        });
    }

    /// <summary>
    /// Mirrors LoginByPassword, using the phone and verification-code body and its own error
    /// wording.
    /// </summary>
    public void LoginByPhoneCode(
        AIRuntimeDriver runner,
        AccountLoginPhoneCodeRequest request,
        Action<AccountLoginPhoneCodeResponse> onSuccess,
        Action<string> onError
    )
    {
        if (request == null)
        {
            onError?.Invoke("手机号验证码登录请求不能为空");
            return;
        }

        long requestStartedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var body = Newtonsoft.Json.JsonConvert.SerializeObject(request);
        var payload = new ChannelRequest
        {
            Path = mConfig.LoginPhoneCodeApiPath,
            ExtraHeaders = AccountHostedProtocol.Headers(),
            SuppressBodyLogging = true,
            Method = AIHttpMethod.Post,
            Body = body,
            TimeoutSeconds = mConfig.RequestTimeoutSeconds,
            RequireAuth = false
        };

        mChannel.Send(runner, payload, response =>
        {
            AccountLoginPhoneCodeResponse parsed;
            try { parsed = Newtonsoft.Json.JsonConvert.DeserializeObject<AccountLoginPhoneCodeResponse>(response.Text); }
            catch (Exception) { onError?.Invoke("手机号验证码登录响应格式无效，请稍后重试。"); return; }
            if (parsed?.data != null) parsed.data.RequestStartedAt = requestStartedAt;
            onSuccess?.Invoke(parsed);
        }, errorResponse =>
        {
            onError?.Invoke(ChannelResponse.GetErrorMessage(errorResponse));
        });
    }

    /// <summary>
    /// onError takes a ChannelResponse rather than a string, so callers can inspect the failure
    /// object directly. That object is built locally for a missing token or an unparsable reply,
    /// and is passed through unchanged for channel errors.
    /// </summary>
    public void Refresh(AIRuntimeDriver runner, AccountRefreshRequest request, Action<AccountRefreshResponse> onSuccess, Action<ChannelResponse> onError)
    {
        // A blank refresh_token never reaches the network. Instead a failure built with 401 is
        // reported, while the parse failure below uses 0.
        if (request == null || string.IsNullOrWhiteSpace(request.refresh_token))
        {
            onError?.Invoke(AccountRefreshCoordinator.Failure("缺少刷新凭证，请重新登录。", 401));
            return;
        }
        // Hosted-protocol headers are attached only when refresh_request_id is set; otherwise
        // ExtraHeaders stays null.
        var payload = new ChannelRequest
        {
            Path = mConfig.RefreshApiPath,
            Method = AIHttpMethod.Post,
            Body = Newtonsoft.Json.JsonConvert.SerializeObject(request),
            RequireAuth = false,
            SuppressBodyLogging = true,
            TimeoutSeconds = mConfig.RequestTimeoutSeconds,
            ExtraHeaders = request.refresh_request_id == null ? null : AccountHostedProtocol.Headers()
        };

        // The channel's error callback is passed straight through, so callers see the original
        // ChannelResponse.
        mChannel.Send(runner, payload, response =>
        {
            AccountRefreshResponse parsed;
            try { parsed = Newtonsoft.Json.JsonConvert.DeserializeObject<AccountRefreshResponse>(response.Text); }
            catch (Exception) { onError?.Invoke(AccountRefreshCoordinator.Failure("刷新响应解析失败，请稍后重试。", 0)); return; }
            onSuccess?.Invoke(parsed);
        }, onError);
    }

    /// <summary>
    /// Validates an access token or a body builder and asks the channel to retry after a token
    /// refresh if needed.
    /// </summary>
    public void AutoLogin(
        AIRuntimeDriver runner,
        AccountAutoLoginRequest request,
        Action<AccountAutoLoginResponse> onSuccess,
        Action<string> onError
    )
    {
        if (request == null)
        {
            onError?.Invoke("自动登录请求不能为空");
            return;
        }

        // A blank access_token is allowed when BuildBody is present, because the body can then be
        // produced by that delegate instead.
        if (string.IsNullOrWhiteSpace(request.access_token) && request.BuildBody == null)
        {
            onError?.Invoke("自动登录 access_token 不能为空");
            return;
        }

        // BuildBody is excluded from the serialized Body by its JsonIgnore attribute and is handed
        // to the channel separately as BuildAuthenticatedBody. RetryAfterRefresh is set even
        // though RequireAuth is false.
        var payload = new ChannelRequest
        {
            Path = mConfig.AutoLoginApiPath,
            Method = AIHttpMethod.Post,
            Body = Newtonsoft.Json.JsonConvert.SerializeObject(request),
            BuildAuthenticatedBody = request.BuildBody,
            RetryAfterRefresh = true,
            SuppressBodyLogging = true,
            TimeoutSeconds = mConfig.RequestTimeoutSeconds,
            RequireAuth = false
        };

        mChannel.Send(runner, payload, response =>
        {
            AccountAutoLoginResponse parsed;
            try { parsed = Newtonsoft.Json.JsonConvert.DeserializeObject<AccountAutoLoginResponse>(response.Text); }
            catch (Exception ex) { onError?.Invoke($"自动登录响应反序列化失败: {ex.Message}"); return; }
            onSuccess?.Invoke(parsed);
        }, errorResponse =>
        {
            onError?.Invoke(ChannelResponse.GetErrorMessage(errorResponse));
        });
    }
}

/// <summary>
/// Request and response classes map field names one to one onto JSON keys, which is why they use
/// snake_case; renaming a field changes the wire format.
/// </summary>
[Serializable]
public class AccountRegisterRequest
{
    public string email;
    public string password;
    public string verification_code;
    public string channel;
    public string device_id;
}

[Serializable]
public class AccountPhoneCodeSendRequest
{
    public string phone;
    public string purpose;
    public string device_id;
}

[Serializable]
public class AccountEmailCodeSendRequest
{
    public string email;
    public string purpose;
    public string device_id;
}

[Serializable]
public class AccountResetPasswordByEmailRequest
{
    public string email;
    public string verification_code;
    public string new_password;
    public string device_id;
}

[Serializable]
public class AccountResetPasswordByPhoneRequest
{
    public string phone;
    public string verification_code;
    public string new_password;
    public string device_id;
}

[Serializable]
public class AccountPhoneBindRequest
{
    public string phone;
    public string verification_code;
    public string device_id;
}

[Serializable]
public class AccountPhoneUnbindRequest
{
    public string phone;
    public string verification_code;
    public string device_id;
}

[Serializable]
public class AccountLoginPasswordRequest
{
    public string account;
    public string password;
    public string device_id;
    public string channel;
}

[Serializable]
public class AccountLoginPhoneCodeRequest
{
    public string phone;
    public string verification_code;
    public string device_id;
    public string channel;
}

[Serializable]
public class AccountAutoLoginRequest
{
    /// <summary>
    /// Ignored by JSON so the delegate never appears in the request body. AutoLogin reads it to
    /// decide whether a blank access_token is acceptable.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore] public Func<string, string> BuildBody;
    public string access_token;
    public string device_id;
    public string channel;
}

[Serializable]
public class AccountRegisterResponse
{
    /// <summary>
    /// Server result code; deserialization succeeds regardless of its value, so success must be
    /// judged by callers.
    /// </summary>
    public int code;
    public string message;
    public AccountRegisterData data;
}

[Serializable]
public class AccountLoginPasswordResponse
{
    public int code;
    public string message;
    public AccountRegisterData data;
}

[Serializable]
public class AccountLoginPhoneCodeResponse
{
    public int code;
    public string message;
    public AccountRegisterData data;
}

[Serializable]
public class AccountAutoLoginResponse
{
    public int code;
    public string message;
    public AccountAutoLoginData data;
}

[Serializable]
public class AccountPhoneCodeSendResponse
{
    public int code;
    public string message;
    public AccountPhoneCodeSendData data;
}

[Serializable]
public class AccountPhoneCodeSendData
{
    /// <summary>
    /// Number of seconds the server reports before another code may be sent, as its name states.
    /// </summary>
    public int cooldown_seconds;
}

[Serializable]
public class AccountEmailCodeSendResponse
{
    public int code;
    public string message;
}

[Serializable]
public class AccountResetPasswordByEmailResponse
{
    public int code;
    public string message;
}

[Serializable]
public class AccountResetPasswordByPhoneResponse
{
    public int code;
    public string message;
    public object data;
}

[Serializable]
public class AccountPhoneBindResponse
{
    public int code;
    public string message;
    public AccountPhoneBindData data;
}

[Serializable]
public class AccountPhoneBindData
{
    public bool bound;
    public string phone;
}

[Serializable]
public class AccountPhoneUnbindResponse
{
    public int code;
    public string message;
    public AccountPhoneUnbindData data;
}

[Serializable]
public class AccountPhoneUnbindData
{
    public bool unbound;
}

[Serializable]
public class AccountLogoutResponse
{
    public int code;
    public string message;
}

[Serializable]
public class AccountRegisterData
{
    /// <summary>
    /// Never read from or written to JSON; the login methods fill it locally with the send time in
    /// Unix seconds, and it stays 0 otherwise.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore] public long RequestStartedAt;
    public AccountHostSession host_session;
    public string token_type;
    public string access_token;
    public string refresh_token;
    public long expires_in; // 秒
    public long refresh_expires_in; // 秒
    public string memory_namespace_id;
}

[Serializable]
public class AccountAutoLoginData
{
    public string memory_namespace_id;
}
