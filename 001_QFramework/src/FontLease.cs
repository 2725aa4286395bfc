/*
 * Holds one caller's claim on fonts from LanguageFontSystem. Dispose clears System before calling
 * Release, so a repeated Dispose releases nothing.
 */
using System;
using System.Collections.Generic;
using TMPro;

public sealed class FontLease : IDisposable
{
    internal LanguageFontSystem System;
    internal string Owner, PrimaryId;
    internal readonly List<string> Keys = new List<string>();
    internal readonly HashSet<string> Required = new HashSet<string>();
    public TMP_FontAsset Primary { get; internal set; }
    public void Dispose()
    {
        var system = System;
        System = null;
        system?.Release(this);
    }
}
