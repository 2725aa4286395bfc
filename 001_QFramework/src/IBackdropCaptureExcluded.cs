/// <summary>
/// Marks a panel or view that UIBackdropBlurHost hides while it captures the backdrop, so the
/// marked UI never shows up in its own blurred background.
/// </summary>
public interface IBackdropCaptureExcluded
{
}
