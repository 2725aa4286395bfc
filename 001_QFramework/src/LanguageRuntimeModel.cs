/*
 * Holds language runtime state: readiness flags, the pending language and the last error. Setters
 * are internal, so only this assembly changes them.
 */
using QFramework;
public sealed class LanguageRuntimeModel : AbstractModel
{
    public bool LocalReady { get; internal set; }
    public bool IsPreparing { get; internal set; }
    public LanguageType? PendingLanguage { get; internal set; }
    public bool RemoteReady { get; internal set; }
    public bool LatestCheckSucceeded { get; internal set; }
    public string LastError { get; internal set; }
    protected override void OnInit() {}
}
