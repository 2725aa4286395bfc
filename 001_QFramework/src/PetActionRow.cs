/*
 * Serializable row for one model action: its main, enter and exit clip names, a click feedback
 * set, and loop and enabled flags.
 */
using System;

[Serializable]
public class PetActionRow
{
    public string id;
    public string modelId;
    public string clipName;
    public string enterClipName;
    public string exitClipName;
    public string clickFeedbackSetId;
    public string comment;
    public bool loop;
    public bool enabled;
}
