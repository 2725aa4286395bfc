/*
 * On enable, registers a Steam overlay activation callback only when SteamModel exists and reports
 * Steam as initialized; otherwise no callback is created.
 */
using UnityEngine;
using QFramework;
using Steamworks;

namespace QFramework.Example
{
	public class SteamScript : ViewController
	{
		protected Callback<GameOverlayActivated_t> m_GameOverlayActivated;

		void Start()
		{

		}

		void OnEnable()
		{
			var steamModel = GameApp.Interface.GetModel<SteamModel>();
			if (steamModel != null && steamModel.IsInitialized.Value)
			{
				m_GameOverlayActivated = Callback<GameOverlayActivated_t>.Create(OnGameOverlayActivated);
			}
		}

		private void OnGameOverlayActivated(GameOverlayActivated_t pCallback)
		{
		}
	}
}
