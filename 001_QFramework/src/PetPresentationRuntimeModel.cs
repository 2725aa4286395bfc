/*
 * QFramework model holding the pet's presentation state for the current lifetime: desired and
 * current character, resolved model and form, exclusive state, context (starting as "free"), base
 * and current action, last error, generation and playback counters, and the active flag. Setters
 * are internal, so only same-assembly code writes them.
 */
using QFramework;

/// <summary>
/// 本次生命周期内的当前状态，避免把可变 generation/播报标记暴露为全局状态。
/// </summary>
public class PetPresentationRuntimeModel : AbstractModel
{
    public string DesiredCharacterId { get; internal set; }
    public string CurrentCharacterId { get; internal set; }
    public string TargetModelId { get; internal set; }
    public string CurrentFormKey { get; internal set; }
    public string ExclusiveState { get; internal set; }
    public string ContextKey { get; internal set; } = "free";
    public string BaseActionId { get; internal set; }
    public string CurrentActionId { get; internal set; }
    public string LastError { get; internal set; }
    public int Generation { get; internal set; }
    public int PlaybackId { get; internal set; }
    public bool IsActive { get; internal set; }
    protected override void OnInit() { }
}
