/*
 * One deserialized row of the pet interaction policy table. behaviorState and edge default to "*"
 * and restoreMode defaults to "none". Id exposes id for IConfigRow and is left out of JSON
 * serialization.
 */
using System;
using QFramework;

[Serializable]
public class PetInteractionPolicyCfgRow : IConfigRow
{
    public string id;
    public string eventKey;
    public string behaviorState = "*";
    public string edge = "*";
    public bool playAnimation;
    public string animationSlotKey;
    public string localState;
    public bool updateDragging;
    public bool isDragging;
    public bool runDragLogic;
    public bool blockBehaviorAnimation;
    public string restoreMode = "none";
    public bool enabled = true;
    public string completionKey;
    public string comment;

    [Newtonsoft.Json.JsonIgnore]
    public string Id => id;
}
