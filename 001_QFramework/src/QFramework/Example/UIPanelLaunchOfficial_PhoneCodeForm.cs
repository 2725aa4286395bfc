/*
 * Adds nothing to OfficialLaunchForm beyond reporting its own class name.
 */
namespace QFramework.Example {
public class UIPanelLaunchOfficial_PhoneCodeForm : OfficialLaunchForm {
    public void Clear() { }
    public override string ComponentName => nameof(UIPanelLaunchOfficial_PhoneCodeForm);
}
}
