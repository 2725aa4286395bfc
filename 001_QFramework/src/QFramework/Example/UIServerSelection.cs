/*
 * Lets the user pick a backend server before login. On open it reads the backend config model,
 * keeps only the servers that pass endpoint validation, and fills the dropdown with a placeholder
 * entry followed by those servers, preselecting a saved or configured default. Pressing Enter
 * applies the chosen endpoint to the config model, saves its id in setting storage, closes the
 * panel and passes the server to the OnSelected callback from the panel data. Window show, hide,
 * close, minimize and quit are handed to a LaunchLoginWindow, with the shared top-right widget
 * controls bound in OnInit and unbound before destroy.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Security.Cryptography;
using Newtonsoft.Json;
using QRCoder;
using DG.Tweening;
using I2.Loc;
using UILocalization = global::I2.Loc.Localize;
using UnityEngine.Video;
using System.Linq;
using UnityEngine.EventSystems;
using TDPet;
namespace QFramework.Example
{
	public class UIServerSelection : UIPanel, ITopRightWidgetHost
	{
		private ISettingStorage mSettingStorage;
		/// <summary>
		/// Set when a selection completes and cleared in OnOpen, so the OnSelected callback runs at
		/// most once per opening.
		/// </summary>
		private bool mHasSelected;
		/// <summary>
		/// Built with this panel's Hide and Show as callbacks; the lifecycle overrides and the
		/// widget host methods all route through it.
		/// </summary>
		private LaunchLoginWindow mWindow;
		[SerializeField] private TopRightWidget mWindowControls;
		public const string Name = "UIServerSelection";

		[SerializeField] public TMP_Dropdown DropdownServer;
		[SerializeField] public Button BtnEnter;

		private UIServerSelectionData mPrivateData = null;
		/// <summary>
		/// Validated servers in config order. Dropdown entry i + 1 maps to element i because entry
		/// 0 is the placeholder.
		/// </summary>
		private readonly List<AIServerEndpointConfig> mServerOptions = new List<AIServerEndpointConfig>();
		/// <summary>
		/// 申请时自动构建的空框架，严禁修改！！！
		/// </summary>
		public UIServerSelectionData Data => mData;
		/// <summary>
		/// 重写该方法时请『务必』保留 base.xxxx()，除非你十分清楚你将要进行什么操作。
		/// </summary>
		/// <param name="uiData"></param>
		/// <summary>
		/// 请不要在构造函数和 OnScreenResolution、OnInit 内写逻辑，OnOpen 进行数据初始化
		/// 此方法会设置一些系统功能，重写后 必须保留 base.OnInit(uiData);
		/// </summary>
		/// <param name="uiData"></param>
		protected override void OnInit(IUIData uiData = null)
		{
			// Falls back to empty data so mData is never null here; OnOpen may replace it.
			mData = uiData as UIServerSelectionData ?? new UIServerSelectionData();
			mSettingStorage = GameApp.Interface.GetUtility<ISettingStorage>();
			mWindow = new LaunchLoginWindow(this, Hide, Show);
			// Missing widget controls are treated as a setup error and stop initialization.
			if (mWindowControls == null)
			{
				throw new InvalidOperationException("[UIServerSelection] 未绑定共用窗口控件。");
			}
			mWindowControls.Bind(this);
			if (DropdownServer != null)
			{
				DropdownServer.onValueChanged.AddListener(OnServerDropdownChanged);
			}
			if (BtnEnter != null)
			{
				BtnEnter.onClick.AddListener(OnClickBtnEnter);
			}
		}

		/// <summary>
		/// 请不要在构造函数和 OnInit、OnScreenResolution 内写逻辑，OnOpen 进行数据初始化
		/// </summary>
		/// <param name="uiData"></param>
		protected override void OnOpen(IUIData uiData = null)
		{
			// Keeps the earlier data when opened without new data, and resets the once-only guard
			// so a reopened panel can select again.
			mData = uiData as UIServerSelectionData ?? mData;
			mHasSelected = false;
			RefreshServerOptions();
		}

		protected override void OnShow()
		{
			mWindow.Open();
			mWindowControls.ApplyWindowState();
		}

		protected override void OnHide()
		{
			mWindow?.Hide();
		}
		protected override void OnClose()
		{
			mWindow?.Close();
		}

		protected override void OnBeforeDestroy()
		{
			mWindowControls?.Unbind(this);
			if (DropdownServer != null)
			{
				DropdownServer.onValueChanged.RemoveListener(OnServerDropdownChanged);
			}
			if (BtnEnter != null)
			{
				BtnEnter.onClick.RemoveListener(OnClickBtnEnter);
			}
            base.OnBeforeDestroy();
		}

		void ITopRightWidgetHost.MinimizeWidgetPanel(UIPanel controlledPanel)
		{
			mWindow.Minimize();
		}

		void ITopRightWidgetHost.CloseWidgetPanel(UIPanel controlledPanel)
		{
			mWindow.Quit();
		}
		private void RefreshServerOptions()
		{
			mServerOptions.Clear();

			AIBackendConfigModel backendModel = GameApp.Interface.GetModel<AIBackendConfigModel>();
			// A missing model or a configuration error replaces the list with a single "no
			// servers" entry, disables Enter and shows an error popup.
			if (backendModel == null)
			{
				SetServerOptionsUnavailable(LanKit.GetLan("server.unavailable"));
				return;
			}
			if (!string.IsNullOrWhiteSpace(backendModel.EndpointConfigurationError))
			{
				SetServerOptionsUnavailable(backendModel.EndpointConfigurationError);
				return;
			}

			AILaunchEnvironmentConfig launchEnvironment = backendModel.LaunchEnvironment;
			// When realtime text chat is on, validation also requires text metadata, so the same
			// config can yield fewer options.
			bool requiresTextMetadata = backendModel.RealtimeChat != null && backendModel.RealtimeChat.EnableTextChat;
			if (launchEnvironment?.Servers != null)
			{
				for (int index = 0; index < launchEnvironment.Servers.Count; index++)
				{
					AIServerEndpointConfig server = launchEnvironment.Servers[index];
					if (AIBackendServerResolver.TryValidateEndpoint(server, requiresTextMetadata, out _))
					{
						mServerOptions.Add(server);
					}
				}
			}

			// With no dropdown there is nothing to choose from, so the default server is applied
			// at once; if no server passed validation, SelectServer reports it as invalid.
			if (DropdownServer == null)
			{
				SelectServer(GetDefaultServer());
				return;
			}

			// Detached while the options are rebuilt so setting value below does not call the
			// handler; the button state is refreshed explicitly afterwards.
			DropdownServer.onValueChanged.RemoveListener(OnServerDropdownChanged);
			DropdownServer.ClearOptions();

			List<string> optionTexts = new List<string>
			{
				LanKit.GetLan("server.select")
			};
			for (int index = 0; index < mServerOptions.Count; index++)
			{
				optionTexts.Add(GetServerDisplayName(mServerOptions[index]));
			}
			DropdownServer.AddOptions(optionTexts);
			// Example: with three servers and the second as default this sets value 2, which
			// GetCurrentDropdownServer maps back to index 1.
			DropdownServer.value = GetDefaultServerDropdownIndex();
			DropdownServer.RefreshShownValue();
			DropdownServer.onValueChanged.AddListener(OnServerDropdownChanged);
			RefreshEnterButtonState();

			// With no valid servers the placeholder list built above is replaced by the "no
			// servers" entry and an error.
			if (mServerOptions.Count == 0)
			{
				SetServerOptionsUnavailable(LanKit.GetLan("server.noTestServers"));
			}
		}

		private void OnServerDropdownChanged(int dropdownIndex)
		{
			RefreshEnterButtonState();
		}
		
		private void OnClickBtnEnter()
		{
			SelectServer(GetCurrentDropdownServer());
		}

		/// <summary>
		/// Priority is the saved id, then the config's DefaultServerId, then the first option. Ids
		/// only match servers that passed validation, compared case-insensitively, so a saved id
		/// for a server that is now invalid falls through.
		/// </summary>
		private AIServerEndpointConfig GetDefaultServer()
		{
			if (mServerOptions.Count == 0)
			{
				return null;
			}

			string configuredDefaultId = GameApp.Interface.GetModel<AIBackendConfigModel>()?.LaunchEnvironment?.DefaultServerId;
			string savedServerId = LoadSavedServerId();
			AIServerEndpointConfig savedServer = FindServerById(savedServerId);
			if (savedServer != null)
			{
				return savedServer;
			}

			return FindServerById(configuredDefaultId) ?? mServerOptions[0];
		}

		/// <summary>
		/// Adds one for the placeholder entry; returns 0, the placeholder, when there is no
		/// default.
		/// </summary>
		private int GetDefaultServerDropdownIndex()
		{
			AIServerEndpointConfig server = GetDefaultServer();
			if (server == null)
			{
				return 0;
			}

			int serverIndex = mServerOptions.IndexOf(server);
			if (serverIndex < 0)
			{
				return 0;
			}

			return serverIndex + 1;
		}

		private AIServerEndpointConfig GetCurrentDropdownServer()
		{
			if (DropdownServer == null)
			{
				return GetDefaultServer();
			}

			// Undoes the placeholder offset. The placeholder (value 0) or an out-of-range value
			// gives null, which disables Enter and makes SelectServer show "server.invalid".
			int serverIndex = DropdownServer.value - 1;
			if (serverIndex < 0 || serverIndex >= mServerOptions.Count)
			{
				return null;
			}

			return mServerOptions[serverIndex];
		}

		private void RefreshEnterButtonState()
		{
			if (BtnEnter != null)
			{
				BtnEnter.interactable = GetCurrentDropdownServer() != null;
			}
		}

		private AIServerEndpointConfig FindServerById(string serverId)
		{
			if (string.IsNullOrWhiteSpace(serverId))
			{
				return null;
			}

			for (int index = 0; index < mServerOptions.Count; index++)
			{
				if (string.Equals(mServerOptions[index].Id, serverId, StringComparison.OrdinalIgnoreCase))
				{
					return mServerOptions[index];
				}
			}

			return null;
		}

		/// <summary>
		/// The endpoint is applied to the config model first; the id is saved and the panel closed
		/// only if that succeeds, otherwise the panel stays open with an error popup.
		/// </summary>
		private void SelectServer(AIServerEndpointConfig server)
		{
			if (server == null)
			{
				ShowConfigurationError(LanKit.GetLan("server.invalid"));
				return;
			}
			AIBackendConfigModel backendModel = GameApp.Interface.GetModel<AIBackendConfigModel>();
			if (backendModel == null)
			{
				ShowConfigurationError(LanKit.GetLan("server.unavailable"));
				return;
			}
			if (!backendModel.TryApplyServerEndpoint(server, out string errorMessage))
			{
				ShowConfigurationError(errorMessage);
				return;
			}
			TrySaveSelectedServerId(server.Id);
			CompleteSelection(server);
		}

		private string LoadSavedServerId()
		{
			// Storage errors read as no saved id, which FindServerById treats as no match.
			try
			{
				return mSettingStorage?.Load("Account_SelectedServerId", string.Empty) ?? string.Empty;
			}
			catch (Exception)
			{
				return string.Empty;
			}
		}

		private void TrySaveSelectedServerId(string serverId)
		{
			// A failed save is ignored so it never blocks completing the selection.
			try
			{
				mSettingStorage?.Save("Account_SelectedServerId", serverId ?? string.Empty);
			}
			catch (Exception)
			{
			}
		}

		private void SetServerOptionsUnavailable(string error)
		{
			mServerOptions.Clear();
			if (DropdownServer != null)
			{
				DropdownServer.onValueChanged.RemoveListener(OnServerDropdownChanged);
				DropdownServer.ClearOptions();
				DropdownServer.AddOptions(new List<string>
				{
					LanKit.GetLan("server.noServers")
				});
				DropdownServer.value = 0;
				DropdownServer.RefreshShownValue();
			}
			if (BtnEnter != null)
			{
				BtnEnter.interactable = false;
			}
			ShowConfigurationError(error);
		}

		private static void ShowConfigurationError(string error)
		{
			// Logs the prefixed message and shows the same text in a single-button popup.
			string message = LanKit.GetLan("server.errorPrefix") + error;
			Miss.LogUtilits.LogError($"[UIServerSelection] {message}");
			UIPopUpSingleBtn.Open(message);
		}

		private void CompleteSelection(AIServerEndpointConfig server)
		{
			if (mHasSelected)
			{
				return;
			}

			mHasSelected = true;
			// The callback is read before CloseSelf, so it comes from the data the panel was open
			// with, and it runs only after the panel has closed.
			Action<AIServerEndpointConfig> onSelectedServer = mData.OnSelected;
			CloseSelf();
			onSelectedServer?.Invoke(server);
		}

		private string GetServerDisplayName(AIServerEndpointConfig server)
		{
			// Falls back from DisplayName to Id to BackendBaseUrl, skipping blank values.
			if (server == null)
			{
				return LanKit.GetLan("server.unknown");
			}

			if (!string.IsNullOrWhiteSpace(server.DisplayName))
			{
				return server.DisplayName;
			}

			if (!string.IsNullOrWhiteSpace(server.Id))
			{
				return server.Id;
			}

			return server.BackendBaseUrl;
		}

		protected override void ClearUIComponents()
		{
			DropdownServer = null;
			BtnEnter = null;
			mData = null;
		}
		
		/// <summary>
		/// The setter keeps the base mUIData and the private copy in step. The getter lazily
		/// creates empty data, so after ClearUIComponents sets it to null the next read yields a
		/// fresh instance with no callback.
		/// </summary>
		private UIServerSelectionData mData
		{
			get
			{
				return mPrivateData ?? (mPrivateData = new UIServerSelectionData());
			}
			set
			{
				mUIData = value;
				mPrivateData = value;
			}
		}
	}
}
