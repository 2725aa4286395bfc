/*
 * Holds a frame's remembered normal scale, size and position, plus a captured flag.
 */
using UnityEngine;
using UnityEngine.UI;

public sealed class WindowFrameBackgroundState
{
    public bool HasNormalLayout { get; set; }
    public Vector3 NormalScale { get; set; }
    public Vector2 NormalSizeDelta { get; set; }
    public Vector2 NormalAnchoredPos { get; set; }
}
