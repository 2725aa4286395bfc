/*
 * Holds which desktop display the pet uses: a support flag, preferred and current display ids, and
 * the display list. Setters are internal and events fire only through the Notify methods, so
 * writers must call those methods after updating.
 */
using System;
using System.Collections.Generic;
using QFramework;
using static WindowsDesktopDisplays;

public sealed class PetDisplayModel : AbstractModel
{
    public bool IsSupported { get; internal set; }
    public string PreferredId { get; internal set; } = string.Empty;
    public string CurrentId { get; internal set; } = string.Empty;
    public IReadOnlyList<DisplayInfo> Displays { get; internal set; } = new List<DisplayInfo>();
    public event Action Changed;
    public event Action PlacementChanging;

    internal void NotifyChanged() { Changed?.Invoke(); }
    internal void NotifyPlacementChanging() { PlacementChanging?.Invoke(); }

    protected override void OnInit() { }
}
