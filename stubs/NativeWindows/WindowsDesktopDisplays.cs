// Plain stand-in for the program's own Windows display enumeration (WindowsDesktopDisplays, global
// namespace, with its DisplayInfo): the monitors Windows reports. No desktop is enumerated here,
// so TryEnumerate answers "not available" and PetDisplaySystem keeps its current placement.
using System.Collections.Generic;
using UnityEngine;

public static class WindowsDesktopDisplays
{
    public sealed class DisplayInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public Rect Bounds { get; set; }
        public bool IsPrimary { get; set; }
    }

    public static bool TryEnumerate(out List<DisplayInfo> displays)
    {
        displays = new List<DisplayInfo>();
        return false;
    }
}
