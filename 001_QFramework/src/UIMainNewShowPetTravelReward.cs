/*
 * Handles pet travel reward notices through to popups. A realtime handler turns
 * "pet.travel_reward_notice" messages into a `PetTravelRewardNotice` and sends it as a command.
 * `PetTravelRewardNoticeSystem` raises an event, pulls unshown rewards over HTTP and queues reward
 * popups. Pulls are serialized by `mIsPulling`: requests made during a pull collapse into one
 * pending pull, which runs after the current pull succeeds or fails. Popups come from pulled
 * rewards, the journal model's latest snapshot and items-granted events, all sharing one FIFO
 * queue. They open one at a time while no `UIPopUpObtainItem` panel exists, and each close
 * callback schedules the next attempt a frame later.
 */
using System;
using System.Collections;
using Newtonsoft.Json.Linq;
using QFramework;
using QFramework.Example;
using UnityEngine;
using UnityEngine.UI;

[System.Serializable]
public class PetTravelRewardJournalSnapshot
{
	public string TravelId = string.Empty;
	public PetTravelRewardDisplayItem[] Rewards = Array.Empty<PetTravelRewardDisplayItem>();
	public long ServerTime;

	/// <summary>
	/// A null `travelId` becomes empty, and the rewards are copied so the snapshot shares no reward
	/// or icon objects with the caller.
	/// </summary>
	public static PetTravelRewardJournalSnapshot Create(string travelId, long serverTime, PetTravelRewardDisplayItem[] rewards)
	{
		return new PetTravelRewardJournalSnapshot
		{
			TravelId = travelId ?? string.Empty,
			ServerTime = serverTime,
			Rewards = CloneRewards(rewards)
		};
	}

	/// <summary>
	/// Null entries are dropped, so [a, null, b] yields two copies, and null strings become empty.
	/// </summary>
	private static PetTravelRewardDisplayItem[] CloneRewards(PetTravelRewardDisplayItem[] rewards)
	{
		if (rewards == null || rewards.Length == 0)
		{
			return Array.Empty<PetTravelRewardDisplayItem>();
		}

		var clonedRewards = new System.Collections.Generic.List<PetTravelRewardDisplayItem>(rewards.Length);
		for (var i = 0; i < rewards.Length; i++)
		{
			var reward = rewards[i];
			if (reward == null)
			{
				continue;
			}

			clonedRewards.Add(new PetTravelRewardDisplayItem
			{
				rewardId = reward.rewardId ?? string.Empty,
				rewardType = reward.rewardType ?? string.Empty,
				title = reward.title ?? string.Empty,
				amount = reward.amount,
				itemIcon = CloneImageAsset(reward.itemIcon)
			});
		}

		return clonedRewards.ToArray();
	}

	/// <summary>
	/// A fresh instance, so later edits to the source icon do not show in the snapshot.
	/// </summary>
	private static RemoteImageAsset CloneImageAsset(RemoteImageAsset imageAsset)
	{
		if (imageAsset == null)
		{
			return null;
		}

		return new RemoteImageAsset
		{
			asset_id = imageAsset.asset_id,
			variant = imageAsset.variant,
			url = imageAsset.url,
			version = imageAsset.version
		};
	}
}

public class PetTravelRewardRealtimeHandler : IRealtimeMessageHandler
{
	private readonly IArchitecture mArchitecture;
	public System.Collections.Generic.IReadOnlyList<string> MessageTypes => sMessageTypes;

	private static readonly string[] sMessageTypes =
	{
		"pet.travel_reward_notice"
	};

	public PetTravelRewardRealtimeHandler(IArchitecture architecture)
	{
		mArchitecture = architecture;
	}

	/// <summary>
	/// A null message is ignored; missing fields in `data` become empty strings or 0.
	/// </summary>
	public void Handle(AIRealtimeMessage message)
	{
		if (message == null)
		{
			return;
		}

		var data = message.data;
		var notification = new PetTravelRewardNotice
		{
			MessageId = message.msgid ?? string.Empty,
			MessageType = message.type ?? string.Empty,
			TravelId = ResolveString(data, "travelId", "travel_id"),
			NoticeTime = ResolveLong(data, "noticeTime", "notice_time", "serverTime", "server_time"),
			RawDataJson = data == null ? "{}" : data.ToString(Newtonsoft.Json.Formatting.None)
		};

		mArchitecture.SendCommand(new PetTravelRewardCommand_ApplyNotice
		{
			Notification = notification
		});
	}

	/// <summary>
	/// Unlike the adapter's lookup, this keeps scanning past whitespace-only values and returns the
	/// value untrimmed: {"travelId":" ","travel_id":"t1"} gives "t1".
	/// </summary>
	private static string ResolveString(Newtonsoft.Json.Linq.JObject data, params string[] keys)
	{
		if (data == null || keys == null)
		{
			return string.Empty;
		}

		for (var i = 0; i < keys.Length; i++)
		{
			var token = data[keys[i]];
			if (token == null || token.Type == Newtonsoft.Json.Linq.JTokenType.Null)
			{
				continue;
			}

			var value = token.Type == Newtonsoft.Json.Linq.JTokenType.String
				? token.Value<string>()
				: token.ToString();
			if (!string.IsNullOrWhiteSpace(value))
			{
				return value;
			}
		}

		return string.Empty;
	}

	private static long ResolveLong(Newtonsoft.Json.Linq.JObject data, params string[] keys)
	{
		var value = ResolveString(data, keys);
		return long.TryParse(value, out var result) ? result : 0;
	}
}

public class PetTravelRewardNotice
{
	public string MessageId;
	public string MessageType;
	public string TravelId;
	public long NoticeTime;
	public string RawDataJson;
}

public class PetTravelRewardNoticeSystem : AbstractSystem
{
	/// <summary>
	/// True from the start of a pull until its success or error handler runs.
	/// </summary>
	private bool mIsPulling;
	/// <summary>
	/// Records that at least one request arrived mid-pull; several such requests merge into one
	/// follow-up pull.
	/// </summary>
	private bool mHasPendingPull;
	private string mPendingTravelId = string.Empty;
	private readonly System.Collections.Generic.Queue<PendingRewardPopup> mPendingRewardPopups = new();
	private IUnRegister mItemsGrantedUnregister;

	protected override void OnInit()
	{
		AIRuntimeDriver.CreateIfNeeded();
		var arch = this.GetArchitecture();
		// The handle is kept so `OnDeinit` can unregister the items-granted listener.
		mItemsGrantedUnregister = arch.RegisterEvent<AIRealtimeItemsGrantedEvent>(ApplyItemsGranted);
	}

	protected override void OnDeinit()
	{
		mItemsGrantedUnregister?.UnRegister();
		mItemsGrantedUnregister = null;
		// Queued popups not yet shown are discarded.
		mPendingRewardPopups.Clear();
	}

	public void ApplySocketNotice(PetTravelRewardNotice notification)
	{
		if (notification == null)
		{
			return;
		}

		this.SendEvent(new PetTravelRewardNoticeReceivedEvent
		{
			MessageId = notification.MessageId,
			TravelId = notification.TravelId,
			NoticeTime = notification.NoticeTime,
			RawDataJson = notification.RawDataJson
		});

		// Realtime notices only wake the client. The rewards themselves must be
		// pulled from the dedicated travel reward display interface.
		RequestPullRewards(notification.TravelId);
	}

	/// <summary>
	/// During a pull, only the last non-blank id is kept: calls with "a", "", "b" leave one pending
	/// pull for "b".
	/// </summary>
	public void RequestPullRewards(string travelId = "")
	{
		if (mIsPulling)
		{
			mHasPendingPull = true;
			if (!string.IsNullOrWhiteSpace(travelId))
			{
				mPendingTravelId = travelId;
			}
			return;
		}

		mIsPulling = true;
		mHasPendingPull = false;
		// Pending state is cleared before the request starts, so calls made after this point queue
		// a new follow-up pull.
		mPendingTravelId = string.Empty;

		var api = CreateApiWithCurrentConfig();
		// The request takes no travel id; `travelId` only travels to the handlers.
		api.PullUnshownRewards(AIRuntimeDriver.Instance,
			response => HandlePullSuccess(travelId, response),
			error => HandlePullError(travelId, error));
	}

	private void HandlePullSuccess(string travelId, PetTravelRewardPullResponse response)
	{
		// Cleared first so the error path and `TryRunPendingPull` can start the next pull.
		mIsPulling = false;

		if (!IsBusinessSuccess(response, out var businessError))
		{
			// Returning here avoids running the pending pull twice, because the error handler
			// already runs it.
			HandlePullError(travelId, businessError);
			return;
		}

		var data = response.data ?? new PetTravelRewardPullData();
		var rewards = data.rewards ?? Array.Empty<PetTravelRewardDisplayItem>();
		var rewardCount = rewards.Length;

		// An empty result queues nothing, but a pending pull still runs.
		if (rewardCount == 0)
		{
			TryRunPendingPull();
			return;
		}

		// Entries queued here require the main panel; if it is not visible, they wait until
		// `TryShowDeferredRewardPopup` is called.
		EnqueueTravelRewardPopup(travelId, data.serverTime, rewards);
		TryShowRewardPopupIfMainVisible(travelId, rewardCount);

		TryRunPendingPull();
	}

	private void TryShowRewardPopupIfMainVisible(string travelId, int rewardCount)
	{
		var mainPanel = UIKit.GetPanel<UIMainNew>();
		if (mainPanel == null || !mainPanel.gameObject.activeInHierarchy)
		{
			return;
		}

		mainPanel.RequestDeferredTravelRewardPopup();
	}

	/// <summary>
	/// The journal's latest snapshot is moved into the queue first. The method returns false when
	/// the queue is empty, a popup is already open, or every entry needs a main panel that is not
	/// visible.
	/// </summary>
	public bool TryShowDeferredRewardPopup()
	{
		EnqueueLatestTravelRewardSnapshotIfAny();
		return TryShowNextRewardPopup();
	}

	/// <summary>
	/// These entries do not need the main panel, and they are shown on the next frame rather than
	/// at once.
	/// </summary>
	public void ApplyItemsGranted(AIRealtimeItemsGrantedEvent e)
	{
		var rewards = AssetItemsGrantedRewardAdapter.ConvertItemsToRewards(e.Items);
		if (rewards == null || rewards.Length == 0)
		{
			return;
		}

		mPendingRewardPopups.Enqueue(new PendingRewardPopup
		{
			Rewards = rewards,
			RequiresMainPanel = false,
			OnClosed = RequestNextDeferredPopupIfPending
		});

		RequestShowNextRewardPopupNextFrame();
	}

	private void EnqueueLatestTravelRewardSnapshotIfAny()
	{
		var journalModel = this.GetModel<PetTravelRewardJournalModel>();
		var snapshot = journalModel?.LatestSnapshot.Value;
		if (snapshot == null || snapshot.Rewards == null || snapshot.Rewards.Length == 0)
		{
			return;
		}

		// The snapshot is consumed before it is queued, so repeated calls do not queue it twice.
		journalModel.ConsumeLatestSnapshot();
		EnqueueTravelRewardPopup(snapshot.TravelId, snapshot.ServerTime, snapshot.Rewards);
	}

	private bool TryShowNextRewardPopup()
	{
		if (mPendingRewardPopups.Count == 0)
		{
			return false;
		}

		// Only one popup at a time; the next attempt comes from the open popup's `OnClosed` chain.
		var existingPopup = UIKit.GetPanel<UIPopUpObtainItem>();
		if (existingPopup != null)
		{
			return false;
		}

		if (!TryDequeueNextShowableRewardPopup(out var popupData))
		{
			return false;
		}

		OpenRewardPopup(popupData);
		return true;
	}

	/// <summary>
	/// Each entry is checked once and unshowable ones go to the back. With the main panel hidden,
	/// [T1(needs main), G1] becomes [G1, T1], G1 is returned, and [T1] is left.
	/// </summary>
	private bool TryDequeueNextShowableRewardPopup(out PendingRewardPopup popupData)
	{
		var popupCount = mPendingRewardPopups.Count;
		for (var i = 0; i < popupCount; i++)
		{
			var candidate = mPendingRewardPopups.Dequeue();
			if (CanShowRewardPopupNow(candidate))
			{
				popupData = candidate;
				return true;
			}

			mPendingRewardPopups.Enqueue(candidate);
		}

		popupData = null;
		return false;
	}

	private static bool CanShowRewardPopupNow(PendingRewardPopup popupData)
	{
		// A null entry or one that does not need the main panel counts as showable.
		if (popupData == null || !popupData.RequiresMainPanel)
		{
			return true;
		}

		var mainPanel = UIKit.GetPanel<UIMainNew>();
		return mainPanel != null && mainPanel.gameObject.activeInHierarchy;
	}

	private void RequestNextDeferredPopupIfPending()
	{
		// The chain stops when the queue is empty, so closing the last popup schedules nothing.
		if (mPendingRewardPopups.Count <= 0)
		{
			return;
		}

		RequestShowNextRewardPopupNextFrame();
	}

	private sealed class PendingRewardPopup
	{
		public PetTravelRewardDisplayItem[] Rewards;
		public Action OnClosed;
		/// <summary>
		/// Defaults to true, so travel reward entries wait for a visible main panel unless the
		/// field is set otherwise.
		/// </summary>
		public bool RequiresMainPanel = true;
	}

	private void RequestShowNextRewardPopupNextFrame()
	{
		AIRuntimeDriver.CreateIfNeeded();
		AIRuntimeDriver.Instance.Run(CoShowNextRewardPopupNextFrame());
	}

	private IEnumerator CoShowNextRewardPopupNextFrame()
	{
		// Waiting one frame moves the show attempt out of the call that requested it, for example
		// a closing popup's `OnClosed`.
		yield return null;
		TryShowNextRewardPopup();
	}

	private void EnqueueTravelRewardPopup(string travelId, long serverTime, PetTravelRewardDisplayItem[] rewards)
	{
		if (rewards == null || rewards.Length == 0)
		{
			return;
		}

		mPendingRewardPopups.Enqueue(new PendingRewardPopup
		{
			Rewards = rewards,
			OnClosed = RequestNextDeferredPopupIfPending
		});
	}

	/// <summary>
	/// The rewards array is passed as-is, not copied.
	/// </summary>
	private static void OpenRewardPopup(PendingRewardPopup data)
	{
		UIKit.OpenPanel<UIPopUpObtainItem>(new UIPopUpObtainItemData
		{
			Rewards = data.Rewards,
			OnClosed = data.OnClosed
		});
	}

	/// <summary>
	/// The failed pull is not retried; only a pending pull, if any, runs next.
	/// </summary>
	private void HandlePullError(string travelId, string error)
	{
		mIsPulling = false;
		this.SendEvent(new PetTravelRewardPullFailedEvent
		{
			TravelId = travelId ?? string.Empty,
			Error = error ?? string.Empty
		});
		TryRunPendingPull();
	}

	private void TryRunPendingPull()
	{
		if (!mHasPendingPull)
		{
			return;
		}

		// The id is copied before clearing, since `RequestPullRewards` would otherwise start with
		// the emptied field.
		var travelId = mPendingTravelId;
		mHasPendingPull = false;
		mPendingTravelId = string.Empty;
		RequestPullRewards(travelId);
	}

	/// <summary>
	/// A new API object is built for every pull, so it uses the config's current `Http` value.
	/// </summary>
	private PetTravelRewardNoticeApi CreateApiWithCurrentConfig()
	{
		var model = this.GetModel<AIBackendConfigModel>();
		var isLoadFinish = model.IsLoadFinish;
		return new PetTravelRewardNoticeApi(
			AIChannelFactory.CreateBackendHttpChannel(),
			model.Http
		);
	}

	private static bool IsBusinessSuccess(PetTravelRewardPullResponse response, out string error)
	{
		if (response == null)
		{
			error = "旅行奖励展示响应为空";
			return false;
		}

		if (!ChannelResponse.IsSuccessfulBusinessCode(response.code))
		{
			// The server's message is preferred; the built-in text is used only when that message
			// is blank.
			error = string.IsNullOrWhiteSpace(response.message) ? "旅行奖励展示接口返回失败" : response.message;
			return false;
		}

		error = string.Empty;
		return true;
	}
}
