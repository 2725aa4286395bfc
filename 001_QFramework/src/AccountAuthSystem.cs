using System;
using System.Collections;
using QFramework;
using QFramework.Example;
using UnityEngine;

public class AccountAuthSystem : QFramework.AbstractSystem
{
	public const string PhoneCodePurposeBindPhone = "bind_phone";

	public const string PhoneCodePurposeUnbindPhone = "unbind_phone";

	public const string PhoneCodePurposeResetPassword = "reset_password";

	public const string PhoneCodePurposeLogin = "login";

	private AccountSessionModel mSession;

	protected override void OnInit()
	{
		// The driver hosts the coroutines that run every request this system issues, so it must
		// exist before any call.
		AIRuntimeDriver.CreateIfNeeded();
		mSession = this.GetModel<AccountSessionModel>();
	}

	public void Register(string email, string password, Action<AccountRegisterResponse> onSuccess, Action<string> onError)
	{
		// Registration without a code sends an empty verification code; whether that is accepted
		// is the server's decision.
		Register(email, password, string.Empty, onSuccess, onError);
	}

	public void Register(string email, string password, string verificationCode, Action<AccountRegisterResponse> onSuccess, Action<string> onError)
	{
		email = email?.Trim();
		verificationCode = verificationCode?.Trim();
		if (!AccountCredentialRules.TryValidateEmail(email, out var error))
		{
			onError?.Invoke(error);
			return;
		}
		if (!AccountCredentialRules.TryValidatePassword(password, out error))
		{
			onError?.Invoke(error);
			return;
		}
		AccountRegisterRequest request = new AccountRegisterRequest
		{
			email = email,
			password = password,
			verification_code = verificationCode,
			channel = AppChannelRuntime.Channel,
			device_id = GetStableDeviceId()
		};
		CreateApiWithCurrentConfig().Register(AIRuntimeDriver.Instance, request, delegate(AccountRegisterResponse response)
		{
			if (!SaveSessionIfSuccess(response))
			{
				onError?.Invoke(LanKit.GetLan("auth.invalidSessionSave", "登录凭据不完整或保存失败，请确认服务器已支持托管协议。"));
			}
			else
			{
				onSuccess?.Invoke(response);
			}
		}, delegate(string error)
		{
			onError?.Invoke(error);
		});
	}

	public void SendEmailCode(string email, string purpose, Action<AccountEmailCodeSendResponse> onSuccess, Action<string> onError)
	{
		AccountEmailCodeSendRequest request = new AccountEmailCodeSendRequest
		{
			email = email?.Trim(),
			purpose = purpose?.Trim(),
			device_id = GetStableDeviceId()
		};
		CreateApiWithCurrentConfig().SendEmailCode(AIRuntimeDriver.Instance, request, onSuccess, delegate(string error)
		{
			onError?.Invoke(error);
		});
	}

	public void SendPhoneCode(string phone, string purpose, Action<AccountPhoneCodeSendResponse> onSuccess, Action<string> onError)
	{
		phone = AccountCredentialRules.NormalizePhoneNumber(phone);
		purpose = purpose?.Trim();
		if (!TryValidatePhoneForPurpose(phone, purpose, out var error))
		{
			onError?.Invoke(error);
			return;
		}
		if (!IsValidPhoneCodePurpose(purpose))
		{
			onError?.Invoke(LanKit.GetLan("auth.wrongCodePurpose", "手机验证码用途不正确"));
			return;
		}
		AccountPhoneCodeSendRequest request = new AccountPhoneCodeSendRequest
		{
			phone = phone,
			purpose = purpose,
			device_id = GetStableDeviceId()
		};
		CreateApiWithCurrentConfig().SendPhoneCode(AIRuntimeDriver.Instance, request, RequiresPhoneCodeAuthorization(purpose), onSuccess, delegate(string error)
		{
			onError?.Invoke(error);
		});
	}

	public void ResetPasswordByEmail(string email, string verificationCode, string newPassword, Action<AccountResetPasswordByEmailResponse> onSuccess, Action<string> onError)
	{
		email = email?.Trim();
		verificationCode = verificationCode?.Trim();
		if (!AccountCredentialRules.TryValidateEmail(email, out var error))
		{
			onError?.Invoke(error);
			return;
		}
		if (!AccountCredentialRules.TryValidatePassword(newPassword, out error))
		{
			onError?.Invoke(error);
			return;
		}
		AccountResetPasswordByEmailRequest request = new AccountResetPasswordByEmailRequest
		{
			email = email,
			verification_code = verificationCode,
			new_password = newPassword,
			device_id = GetStableDeviceId()
		};
		CreateApiWithCurrentConfig().ResetPasswordByEmail(AIRuntimeDriver.Instance, request, onSuccess, delegate(string error)
		{
			onError?.Invoke(error);
		});
	}

	public void ResetPasswordByPhone(string phone, string verificationCode, string newPassword, Action<AccountResetPasswordByPhoneResponse> onSuccess, Action<string> onError)
	{
		phone = AccountCredentialRules.NormalizePhoneNumber(phone);
		verificationCode = verificationCode?.Trim();
		if (!AccountCredentialRules.TryValidateMainlandChinaPhone(phone, out var error))
		{
			onError?.Invoke(error);
			return;
		}
		if (!TryValidateVerificationCode(verificationCode, out error))
		{
			onError?.Invoke(error);
			return;
		}
		if (!AccountCredentialRules.TryValidatePassword(newPassword, out error))
		{
			onError?.Invoke(error);
			return;
		}
		AccountResetPasswordByPhoneRequest request = new AccountResetPasswordByPhoneRequest
		{
			phone = phone,
			verification_code = verificationCode,
			new_password = newPassword,
			device_id = GetStableDeviceId()
		};
		CreateApiWithCurrentConfig().ResetPasswordByPhone(AIRuntimeDriver.Instance, request, onSuccess, delegate(string error)
		{
			onError?.Invoke(error);
		});
	}

	public void BindPhone(string phone, string verificationCode, Action<AccountPhoneBindResponse> onSuccess, Action<string> onError)
	{
		phone = AccountCredentialRules.NormalizePhoneNumber(phone);
		verificationCode = verificationCode?.Trim();
		if (!AccountCredentialRules.TryValidateMainlandChinaPhone(phone, out var error))
		{
			onError?.Invoke(error);
			return;
		}
		if (!TryValidateVerificationCode(verificationCode, out error))
		{
			onError?.Invoke(error);
			return;
		}
		AccountPhoneBindRequest request = new AccountPhoneBindRequest
		{
			phone = phone,
			verification_code = verificationCode,
			device_id = GetStableDeviceId()
		};
		CreateApiWithCurrentConfig().BindPhone(AIRuntimeDriver.Instance, request, delegate(AccountPhoneBindResponse response)
		{
			// Local binding only changes when the server confirms bound; onSuccess fires either
			// way so the caller can show the server's message.
			if (response != null && BackendResponseCode.IsSuccess(response.code) && response.data != null && response.data.bound)
			{
				// The server's stored form of the number is preferred; the normalized input is
				// used only when the server returns none.
				string text = (string.IsNullOrWhiteSpace(response.data.phone) ? phone : response.data.phone);
				ApplyPhoneBindingAndNotify(text);
			}
			onSuccess?.Invoke(response);
		}, delegate(string error)
		{
			onError?.Invoke(error);
		});
	}

	public void UnbindPhone(string phone, string verificationCode, Action<AccountPhoneUnbindResponse> onSuccess, Action<string> onError)
	{
		phone = AccountCredentialRules.NormalizePhoneNumber(phone);
		verificationCode = verificationCode?.Trim();
		if (!TryValidatePhoneForUnbind(phone, out var error))
		{
			onError?.Invoke(error);
			return;
		}
		if (!TryValidateVerificationCode(verificationCode, out error))
		{
			onError?.Invoke(error);
			return;
		}
		AccountPhoneUnbindRequest request = new AccountPhoneUnbindRequest
		{
			phone = phone,
			verification_code = verificationCode,
			device_id = GetStableDeviceId()
		};
		CreateApiWithCurrentConfig().UnbindPhone(AIRuntimeDriver.Instance, request, delegate(AccountPhoneUnbindResponse response)
		{
			if (response != null && BackendResponseCode.IsSuccess(response.code) && response.data != null && response.data.unbound)
			{
				ApplyPhoneBindingAndNotify(string.Empty);
			}
			onSuccess?.Invoke(response);
		}, delegate(string error)
		{
			onError?.Invoke(error);
		});
	}

	public void LogoutRemote(Action<AccountLogoutResponse> onSuccess, Action<string> onError)
	{
		CreateApiWithCurrentConfig().Logout(AIRuntimeDriver.Instance, onSuccess, delegate(string error)
		{
			onError?.Invoke(error);
		});
	}

	public void LogoutWithRemoteWait(Action onComplete, float minWaitSeconds = 0.8f, float maxWaitSeconds = 3f)
	{
		AIRuntimeDriver.CreateIfNeeded();
		AIRuntimeDriver.Instance.Run(CoLogoutWithRemoteWait(onComplete, minWaitSeconds, maxWaitSeconds));
	}

	/// <summary>
	/// A hosted session logs out locally without waiting for the server; BeginHostedLogout must
	/// persist first, otherwise the old session is blocked and the caller's onComplete is never
	/// invoked, so the UI must react to the token-expired event instead.
	/// </summary>
	private IEnumerator CoLogoutWithRemoteWait(Action onComplete, float minWaitSeconds, float maxWaitSeconds)
	{
		if (mSession.HostSession != null)
		{
			if (!mSession.BeginHostedLogout())
			{
				this.SendEvent(new AccountTokenExpiredEvent
				{
					StatusCode = 0L,
					Reason = LanKit.GetLan("auth.logoutSaveFailed", "退出记录保存失败，旧会话已阻断，请重试。")
				});
				yield break;
			}
			// Revocation of the hosted session is handed to AccountSessionSystem, which is why no
			// remote logout request is made on this path.
			this.GetSystem<AccountSessionSystem>().WakeRevocations();
			Logout();
			onComplete?.Invoke();
			yield break;
		}
		bool finished = false;
		bool success = false;
		string errorMessage = string.Empty;
		AccountLogoutResponse logoutResponse = null;
		// Unscaled time keeps the wait independent of Time.timeScale, so a paused game cannot
		// stall logout.
		float startTime = Time.unscaledTime;
		LogoutRemote(delegate(AccountLogoutResponse response)
		{
			finished = true;
			logoutResponse = response;
			success = response != null && BackendResponseCode.IsSuccess(response.code);
		}, delegate(string error)
		{
			finished = true;
			errorMessage = error;
		});
		// Negative waits clamp to zero and maxWait never drops below minWait. With the defaults
		// (0.8, 3), logout takes at least 0.8 s and at most 3 s, even if the server answers
		// instantly or never.
		float minWait = Mathf.Max(0f, minWaitSeconds);
		float maxWait = Mathf.Max(minWait, maxWaitSeconds);
		// The minimum wait runs even after the request finishes, so a fast server reply still
		// shows the logout state for minWait.
		while (Time.unscaledTime - startTime < minWait)
		{
			yield return null;
		}
		// Local logout happens whether the server succeeded, failed or timed out; success,
		// errorMessage and logoutResponse are captured but do not change the outcome.
		while (!finished && Time.unscaledTime - startTime < maxWait)
		{
			yield return null;
		}
		Logout();
		onComplete?.Invoke();
	}

	public void LoginByPassword(string account, string password, Action<AccountLoginPasswordResponse> onSuccess, Action<string> onError)
	{
		account = account?.Trim();
		string text = AppChannelRuntime.Channel;
		if (!AccountCredentialRules.TryValidateLoginAccount(account, text, out var error))
		{
			onError?.Invoke(error);
			return;
		}
		if (!AccountCredentialRules.TryValidatePassword(password, out error))
		{
			onError?.Invoke(error);
			return;
		}
		// Normalization runs after validation so the rules see what the user typed, while the
		// request gets the channel's canonical form.
		account = AccountCredentialRules.NormalizeLoginAccountForRequest(account, text);
		AccountLoginPasswordRequest request = new AccountLoginPasswordRequest
		{
			account = account,
			password = password,
			device_id = GetStableDeviceId(),
			channel = text
		};
		CreateApiWithCurrentConfig().LoginByPassword(AIRuntimeDriver.Instance, request, delegate(AccountLoginPasswordResponse response)
		{
			if (!SaveSessionIfSuccess(response))
			{
				onError?.Invoke(LanKit.GetLan("auth.invalidSessionSave", "登录凭据不完整或保存失败，请确认服务器已支持托管协议。"));
			}
			else
			{
				onSuccess?.Invoke(response);
			}
		}, delegate(string error)
		{
			onError?.Invoke(error);
		});
	}

	public void LoginByPhoneCode(string phone, string verificationCode, Action<AccountLoginPhoneCodeResponse> onSuccess, Action<string> onError)
	{
		string text = AppChannelRuntime.Channel;
		phone = AccountCredentialRules.NormalizePhoneNumber(phone);
		verificationCode = verificationCode?.Trim();
		// SMS login is only offered on the "official" channel; other channels get the Steam
		// account rule message.
		if (!string.Equals(text, "official", StringComparison.OrdinalIgnoreCase))
		{
			onError?.Invoke(AccountCredentialRules.LoginAccountSteamRuleMessage);
			return;
		}
		if (!AccountCredentialRules.TryValidateMainlandChinaPhone(phone, out var error))
		{
			onError?.Invoke(error);
			return;
		}
		if (!TryValidateVerificationCode(verificationCode, out error))
		{
			onError?.Invoke(error);
			return;
		}
		AccountLoginPhoneCodeRequest request = new AccountLoginPhoneCodeRequest
		{
			phone = phone,
			verification_code = verificationCode,
			device_id = GetStableDeviceId(),
			channel = text
		};
		CreateApiWithCurrentConfig().LoginByPhoneCode(AIRuntimeDriver.Instance, request, delegate(AccountLoginPhoneCodeResponse response)
		{
			if (!SaveSessionIfSuccess(response))
			{
				onError?.Invoke(LanKit.GetLan("auth.invalidSessionSave", "登录凭据不完整或保存失败，请确认服务器已支持托管协议。"));
			}
			else
			{
				onSuccess?.Invoke(response);
			}
		}, delegate(string error)
		{
			onError?.Invoke(error);
		});
	}

	public void AutoLogin(Action<AccountAutoLoginResponse> onSuccess, Action<string> onError)
	{
		// Tokens saved without a host session cannot be used by this client, so they are wiped and
		// the user must sign in again rather than auto-login.
		if (mSession != null && (mSession.HasAccessToken || mSession.HasRefreshToken) && mSession.HostSession == null)
		{
			mSession.Clear();
			onError?.Invoke(LanKit.GetLan("auth.upgradedProtocol", "登录协议已升级，请重新登录一次。"));
		}
		else if (mSession == null || (!mSession.HasAccessToken && !mSession.HasRefreshToken))
		{
			onError?.Invoke(LanKit.GetLan("auth.missingToken", "本地没有可用的 access_token"));
		}
		else
		{
			// AccountEpoch is captured so a reply arriving after a logout or a different login can
			// be recognised as stale and not overwrite the newer session.
			long epoch = mSession.AccountEpoch;
			AccountAutoLoginRequest request = new AccountAutoLoginRequest
			{
				access_token = mSession.AccessToken,
				device_id = GetStableDeviceId(),
				channel = AppChannelRuntime.Channel
			};
			// BuildBody lets the API rebuild the body with a different token, presumably after a
			// refresh; device and channel are reused so only the token changes.
			request.BuildBody = (string token) => Newtonsoft.Json.JsonConvert.SerializeObject(new AccountAutoLoginRequest
			{
				access_token = token,
				device_id = request.device_id,
				channel = request.channel
			});
			CreateApiWithCurrentConfig().AutoLogin(AIRuntimeDriver.Instance, request, delegate(AccountAutoLoginResponse response)
			{
				if (response != null && BackendResponseCode.IsSuccess(response.code))
				{
					// A stale success is dropped silently: neither the session nor onSuccess is
					// touched, so the caller gets no callback at all.
					if (mSession.AccountEpoch != epoch)
					{
						return;
					}
					if (response.data?.memory_namespace_id != null)
					{
						mSession.SetMemoryNamespaceId(response.data.memory_namespace_id);
					}
					mSession.SetLoggedInState(isLoggedIn: true);
					SendSessionChangedEvent();
				}
				else
				{
					// Any non-success reply marks the session logged out but keeps the tokens, and
					// onSuccess still receives the response so the caller can read the code.
					mSession.SetLoggedInState(isLoggedIn: false);
				}
				onSuccess?.Invoke(response);
			}, delegate(string error)
			{
				// A stale failure still reaches onError but must not mark the newer session as
				// logged out.
				if (mSession.AccountEpoch != epoch)
				{
					onError?.Invoke(error);
				}
				else
				{
					mSession.SetLoggedInState(isLoggedIn: false);
					onError?.Invoke(error);
				}
			});
		}
	}

	public void Logout()
	{
		// Per-account data in other models is reset before the session is cleared, so listeners of
		// the logged-out event see no leftover data.
		this.GetModel<AITextChatStoreModel>()?.ResetSession(string.Empty);
		this.GetModel<PetTravelRewardJournalModel>()?.ClearLatestSnapshot();
		UIPomodoroPanel.ClearSessionData();
		this.GetModel<PomodoroAudioPresetModel>()?.ResetSession();
		mSession.Clear();
		this.SendEvent(new AccountSessionChangedEvent
		{
			IsLoggedIn = false
		});
	}

	private static bool IsValidPhoneCodePurpose(string purpose)
	{
		if (!string.Equals(purpose, "bind_phone", StringComparison.Ordinal) && !string.Equals(purpose, "unbind_phone", StringComparison.Ordinal) && !string.Equals(purpose, "reset_password", StringComparison.Ordinal))
		{
			return string.Equals(purpose, "login", StringComparison.Ordinal);
		}
		return true;
	}

	/// <summary>
	/// Only bind and unbind codes are sent with authorization, as they act on a signed-in account;
	/// login and reset requests go out without it.
	/// </summary>
	private static bool RequiresPhoneCodeAuthorization(string purpose)
	{
		if (!string.Equals(purpose, "bind_phone", StringComparison.Ordinal))
		{
			return string.Equals(purpose, "unbind_phone", StringComparison.Ordinal);
		}
		return true;
	}

	/// <summary>
	/// Validation is picked by purpose before the purpose itself is checked, so an unknown purpose
	/// is first validated as a normal phone number.
	/// </summary>
	private static bool TryValidatePhoneForPurpose(string phone, string purpose, out string error)
	{
		if (string.Equals(purpose, "unbind_phone", StringComparison.Ordinal))
		{
			return TryValidatePhoneForUnbind(phone, out error);
		}
		return AccountCredentialRules.TryValidateMainlandChinaPhone(phone, out error);
	}

	/// <summary>
	/// Unbinding also accepts a masked number (any string containing '*'), as the bound phone may
	/// be shown masked; such input skips the mainland format check.
	/// </summary>
	private static bool TryValidatePhoneForUnbind(string phone, out string error)
	{
		if (AccountCredentialRules.TryValidateMainlandChinaPhone(phone, out error))
		{
			return true;
		}
		if (!string.IsNullOrWhiteSpace(phone) && phone.IndexOf('*') >= 0)
		{
			error = null;
			return true;
		}
		return false;
	}

	private static bool TryValidateVerificationCode(string verificationCode, out string error)
	{
		if (string.IsNullOrWhiteSpace(verificationCode))
		{
			error = LanKit.GetLan("auth.enterCode", "请输入验证码");
			return false;
		}
		error = null;
		return true;
	}

	private AccountAuthApi CreateApiWithCurrentConfig()
	{
		AIBackendConfigModel model = this.GetModel<AIBackendConfigModel>();
		// The property is read only for its side effect, if any; the value is discarded.
		_ = model.IsLoadFinish;
		return new AccountAuthApi(AIChannelFactory.CreateBackendHttpChannel(), model.Http);
	}

	/// <summary>
	/// These overloads all feed InstallLogin with a missing response mapped to code 0; this relies
	/// on the data types being compatible with AccountRegisterData.
	/// </summary>
	private bool SaveSessionIfSuccess(AccountRegisterResponse response)
	{
		return InstallLogin(response?.code ?? 0, response?.data);
	}

	private bool SaveSessionIfSuccess(AccountLoginPasswordResponse response)
	{
		return InstallLogin(response?.code ?? 0, response?.data);
	}

	private bool SaveSessionIfSuccess(AccountLoginPhoneCodeResponse response)
	{
		return InstallLogin(response?.code ?? 0, response?.data);
	}

	private bool InstallLogin(int code, AccountRegisterData data)
	{
		// A success code alone is not enough; the hosted protocol fields must all be valid or
		// nothing is saved and the caller gets the "incomplete credentials" error.
		if (!BackendResponseCode.IsSuccess(code) || data == null || !AccountHostedProtocol.IsValid(data.host_session, data.access_token, data.refresh_token, data.memory_namespace_id, data.expires_in, data.refresh_expires_in, data.token_type))
		{
			return false;
		}
		// The session is tied to the current backend URL and channel; if persisting fails the
		// login is reported as failed even though the server accepted it.
		if (!mSession.SetSession(data, this.GetModel<AIBackendConfigModel>().Http.BackendBaseUrl, AppChannelRuntime.Channel))
		{
			return false;
		}
		mSession.SetLoggedInState(isLoggedIn: true);
		SendSessionChangedEvent();
		return true;
	}

	private void SendSessionChangedEvent()
	{
		this.SendEvent(new AccountSessionChangedEvent
		{
			IsLoggedIn = mSession.IsLoggedIn,
			MemoryNamespaceId = mSession.MemoryNamespaceId
		});
	}

	private void ApplyPhoneBindingAndNotify(string phoneBinding)
	{
		mSession?.SetPhoneBinding(phoneBinding);
		this.SendEvent(new AccountPhoneBindingChangedEvent
		{
			PhoneBinding = mSession?.PhoneBinding ?? string.Empty
		});
	}

	private bool HasAccessToken(AccountRegisterData data)
	{
		if (data != null)
		{
			return !string.IsNullOrWhiteSpace(data.access_token);
		}
		return false;
	}

	private string GetStableDeviceId()
	{
		return DeviceIdentityUtility.GetStableDeviceId(this.GetUtility<ISettingStorage>());
	}
}
