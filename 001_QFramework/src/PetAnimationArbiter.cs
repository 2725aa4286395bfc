/*
 * Decides whether a requested animation may replace the one currently playing. It compares layers
 * first and then priorities. Only on a full tie does it check whether the current clip is
 * interruptible and apply the next clip's same-priority policy. A blank next key is always
 * refused, and a blank current key, meaning nothing is recorded as playing, is always accepted.
 */
using System;

public static class PetAnimationArbiter
{
    public static bool CanInterrupt(
        string currentLogicKey,
        PetAnimationLayer currentLayer,
        int currentPriority,
        string currentGroup,
        bool currentInterruptible,
        string nextLogicKey,
        PetAnimationLayer nextLayer,
        int nextPriority,
        string nextGroup,
        PetAnimationSamePriorityPolicy samePriorityPolicy)
    {
        if (string.IsNullOrWhiteSpace(nextLogicKey))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(currentLogicKey))
        {
            return true;
        }

        // A next layer that compares above the current one wins outright, whatever the two
        // priorities are. A lower next layer loses outright.
        var layerCompare = nextLayer.CompareTo(currentLayer);
        if (layerCompare > 0)
        {
            return true;
        }
        if (layerCompare < 0)
        {
            return false;
        }

        if (nextPriority > currentPriority)
        {
            return true;
        }
        if (nextPriority < currentPriority)
        {
            return false;
        }

        // Interruptibility is checked only here, after layer and priority tie, so an
        // uninterruptible clip still yields to a higher layer or a higher priority.
        if (!currentInterruptible)
        {
            return false;
        }

        switch (samePriorityPolicy)
        {
            case PetAnimationSamePriorityPolicy.Replace:
                return true;
            case PetAnimationSamePriorityPolicy.RestartIfSameKey:
                return string.Equals(currentLogicKey, nextLogicKey, StringComparison.Ordinal);
            case PetAnimationSamePriorityPolicy.ReplaceIfSameGroup:
                // A blank next group never matches, so two ungrouped clips cannot replace each
                // other under this policy.
                return !string.IsNullOrWhiteSpace(nextGroup) &&
                       string.Equals(currentGroup, nextGroup, StringComparison.Ordinal);
            default:
                return false;
        }
    }
}
