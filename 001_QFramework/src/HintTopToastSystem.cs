/*
 * Shows short tip messages through UITipsBayWindow, and on init installs itself as
 * ButtonClickGuard's handler for blocked-click tips.
 */
using System;
using QFramework;
using QFramework.Example;
using UnityEngine;

/// <summary>
/// 顶部提示 Toast 系统，显示提示信息
/// </summary>
public class HintTopToastSystem : AbstractSystem
{
    public const float DefaultHoldDurationSeconds = 2f;

    protected override void OnInit()
    {
        // This replaces any handler assigned earlier. Guards only show their default tip after
        // this system has initialized.
        ButtonClickGuard.DefaultTipHandler = message => Show(message);
    }

    /// <summary>
    /// 显示提示
    /// </summary>
    public void Show(string message, float holdDurationSeconds = DefaultHoldDurationSeconds)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }
        
        // Failures to open the window are logged rather than thrown, so showing a tip never breaks
        // the caller.
        try
        {
            UITipsBayWindow.Open(message, holdDurationSeconds);
        }
        catch (Exception e)
        {
            Debug.LogError("[HintTopToastSystem] Failed to open UITipsBayWindow panel: " + e);
        }
    }
    
    public void ShowAffinityIncrease(int deltaExp, float holdDurationSeconds = DefaultHoldDurationSeconds)
    {
        if (deltaExp <= 0)
        {
            return;
        }

        MainPanelWindowFrameModel model = this.GetModel<MainPanelWindowFrameModel>();
        // No tip is shown when the model is missing or has no state yet. deltaExp only gates the
        // tip and is not part of the text.
        if (model == null || !model.HasState)
        {
            return;
        }

        Show(LanKit.GetLan("chat.favorIncreased"), holdDurationSeconds);
    }
}
