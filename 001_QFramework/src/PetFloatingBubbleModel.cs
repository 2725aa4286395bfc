/*
 * QFramework model for the floating text bubble: visibility, text, expiry in unscaled time and a
 * version counter, all reset on init.
 */
using UnityEngine;

public class PetFloatingBubbleModel : QFramework.AbstractModel
{
    public bool IsVisible;
    public string CurrentText;
    public float ExpireAtUnscaledTime;
    public int Version;

    protected override void OnInit()
    {
        IsVisible = false;
        CurrentText = string.Empty;
        ExpireAtUnscaledTime = 0f;
        Version = 0;
    }
}
