/*
 * Holds the outcome of preparing a target pack and a default pack. It turns a ready pair into a
 * BusinessLocalization resolver, with the default locale and its texts installed first.
 */
using System;

/// <summary>
/// Atomically prepared target/default language data used by the choice confirmation.
/// </summary>
public sealed class LocalizationPreparation
{
    public LocalizationManifest Manifest;
    public LocalizationPreparedPack Target;
    public LocalizationPreparedPack Default;
    public bool CheckedLatest;
    public string Error;

    public bool Ready
    {
        get { return Target != null && Default != null; }
    }

    public BusinessLocalization CreateResolver()
    {
        if (!Ready) throw new InvalidOperationException("Language resources are not ready.");
        BusinessLocalization resolver = new BusinessLocalization();
        resolver.DefaultLocale = Default.Info.locale;
        resolver.InstallPrepared(Default.Info.locale, Default.Texts);
        // When the target and default share a locale, that pack is installed only once.
        if (Target.Info.locale != Default.Info.locale)
            resolver.InstallPrepared(Target.Info.locale, Target.Texts);
        return resolver;
    }
}
