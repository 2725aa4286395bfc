/*
 * Adds nothing to OfficialLaunchForm beyond reporting its own class name.
 */
namespace QFramework.Example {
public class UIPanelLaunchOfficial_ResetPhoneForm : OfficialLaunchForm {
    public void Clear() { }
    public override string ComponentName => nameof(UIPanelLaunchOfficial_ResetPhoneForm);
}
}
