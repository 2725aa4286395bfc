/*
 * Serializable per-model presentation row that maps a state mode and context key to base, ambient
 * and speaking action sets, plus enter and exit actions.
 */
using System;

[Serializable]
public class PetPresentationRow
{
    public string id;
    public string modelId;
    public string stateMode;
    public string contextKey;
    public string baseSetId;
    public string ambientSetId;
    public string speakingSetId;
    public string enterActionId;
    public string exitActionId;
    public string comment;
    public bool enabled;
}
