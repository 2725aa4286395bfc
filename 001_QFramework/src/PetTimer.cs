/*
 * Passes Unity's per-frame `deltaTime` to `PetTimerSystem`: it attaches itself as the driver on
 * enable, ticks in `Update` and detaches on disable. It does nothing if `GameApp.Interface` is
 * null when enabled.
 */
using UnityEngine;

/// <summary>
/// 将 Unity 帧时间交给启动 Architecture 中的宠物定时系统，不承载业务状态。
/// </summary>
[DisallowMultipleComponent]
public class PetTimer : MonoBehaviour
{
    private PetTimerSystem mTimerSystem;
    private void OnEnable() { if (GameApp.Interface == null) return; mTimerSystem = GameApp.Interface.GetSystem<PetTimerSystem>(); mTimerSystem?.AttachDriver(this); }
    private void Update() { mTimerSystem?.Tick(this, Time.deltaTime); }
    private void OnDisable() { if (mTimerSystem != null) { mTimerSystem.DetachDriver(this); mTimerSystem=null; } }
}
