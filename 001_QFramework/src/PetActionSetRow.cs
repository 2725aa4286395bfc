/*
 * Serializable row for a model's action set: a playback policy string, interval and hold ranges in
 * seconds, and repeat-avoidance and enabled flags.
 */
using System;

[Serializable]
public class PetActionSetRow
{
    public string id;
    public string modelId;
    public string playbackPolicy;
    public float minIntervalSec;
    public float maxIntervalSec;
    public float minHoldSec;
    public float maxHoldSec;
    public bool avoidImmediateRepeat;
    public bool enabled;
}
