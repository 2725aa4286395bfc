/*
 * Serializable per-model interaction row that holds the drag struggle delay in seconds.
 */
using System;

[Serializable]
public class PetInteractionProfileRow
{
    public string modelId;
    public float dragStruggleDelaySec;
    public bool enabled;
}
