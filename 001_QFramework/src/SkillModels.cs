/*
 * Payload shapes for the skill endpoints and the skill part of a shop purchase, bound by
 * Newtonsoft.Json attributes that map camelCase wire names onto the fields. Lists and most strings
 * start non-empty-safe: a property missing from the JSON keeps its initializer, an empty list or
 * empty string. A property sent as explicit null is set to null.
 */
using System.Collections.Generic;

[System.Serializable]
public class SkillListResponseData
{
    [Newtonsoft.Json.JsonProperty("serverTime")]
    public long ServerTime;

    [Newtonsoft.Json.JsonProperty("version")]
    public long Version;

    [Newtonsoft.Json.JsonProperty("skills")]
    public List<SkillDto> Skills = new List<SkillDto>();

    [Newtonsoft.Json.JsonProperty("slots")]
    public List<SkillSlotDto> Slots = new List<SkillSlotDto>();
}

[System.Serializable]
public class SkillDto
{
    [Newtonsoft.Json.JsonProperty("skillId")]
    public string SkillId = string.Empty;

    [Newtonsoft.Json.JsonProperty("name")]
    public string Name = string.Empty;

    [Newtonsoft.Json.JsonProperty("description")]
    public string Description = string.Empty;

    [Newtonsoft.Json.JsonProperty("image")]
    public RemoteImageAsset Image;

    [Newtonsoft.Json.JsonProperty("expiresAt")]
    public string ExpiresAt = string.Empty;

    [Newtonsoft.Json.JsonProperty("activatedAt")]
    public string ActivatedAt = string.Empty;

    [Newtonsoft.Json.JsonProperty("remainingSeconds")]
    public long RemainingSeconds;

    /// <summary>
    /// Nullable so a missing or null value stays distinct from slot index 0.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("equippedSlot")]
    public int? EquippedSlot;
}

[System.Serializable]
public class SkillSlotDto
{
    [Newtonsoft.Json.JsonProperty("slotIndex")]
    public int SlotIndex;

    /// <summary>
    /// No initializer, unlike SkillDto.SkillId, so a missing value stays null.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("skillId")]
    public string SkillId;

    [Newtonsoft.Json.JsonProperty("expired")]
    public bool Expired;
}

[System.Serializable]
public class SkillSlotSetRequest
{
    [Newtonsoft.Json.JsonProperty("slotIndex")]
    public int slotIndex;

    [Newtonsoft.Json.JsonProperty("skillId")]
    public string skillId;

    /// <summary>
    /// Must be non-blank, which SkillApi.SetSkillSlot checks; accepted values are not defined here.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("action")]
    public string action;
}

[System.Serializable]
public class SkillSlotSetResponseData
{
    /// <summary>
    /// Defaults to true, so a reply that omits "allowed" reads as allowed; Reason is only
    /// meaningful with an explicit false.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("allowed")]
    public bool Allowed = true;

    [Newtonsoft.Json.JsonProperty("reason")]
    public string Reason = string.Empty;

    [Newtonsoft.Json.JsonProperty("slotIndex")]
    public int SlotIndex;

    [Newtonsoft.Json.JsonProperty("skillId")]
    public string SkillId;

    [Newtonsoft.Json.JsonProperty("replacedSkillId")]
    public string ReplacedSkillId;

    /// <summary>
    /// Starts empty when the reply omits slots.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("slots")]
    public List<SkillSlotDto> Slots = new List<SkillSlotDto>();
}

[System.Serializable]
public class SkillActivateSessionRequest
{
    [Newtonsoft.Json.JsonProperty("skillId")]
    public string skillId;

    [Newtonsoft.Json.JsonProperty("sessionId")]
    public string sessionId;
}

[System.Serializable]
public class SkillActivateSessionResponseData
{
    [Newtonsoft.Json.JsonProperty("skillId")]
    public string SkillId = string.Empty;

    [Newtonsoft.Json.JsonProperty("mode")]
    public string Mode = string.Empty;

    [Newtonsoft.Json.JsonProperty("overwrite")]
    public bool Overwrite;

    [Newtonsoft.Json.JsonProperty("revision")]
    public int Revision;

    /// <summary>
    /// Counted in seconds, unlike SkillGrantResultDto, which uses days for duration.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("expiresInSeconds")]
    public long ExpiresInSeconds;
}

[System.Serializable]
public class SkillCancelSessionRequest
{
    [Newtonsoft.Json.JsonProperty("sessionId")]
    public string sessionId;
}

[System.Serializable]
public class SkillCancelSessionResponseData
{
    [Newtonsoft.Json.JsonProperty("sessionId")]
    public string SessionId = string.Empty;

    [Newtonsoft.Json.JsonProperty("cancelled")]
    public bool Cancelled;
}

[System.Serializable]
public class SkillGrantResultDto
{
    [Newtonsoft.Json.JsonProperty("skillId")]
    public string SkillId = string.Empty;

    [Newtonsoft.Json.JsonProperty("grantStatus")]
    public string GrantStatus = string.Empty;

    [Newtonsoft.Json.JsonProperty("durationDays")]
    public int DurationDays;

    [Newtonsoft.Json.JsonProperty("expiresAt")]
    public string ExpiresAt = string.Empty;

    [Newtonsoft.Json.JsonProperty("remainingSeconds")]
    public long RemainingSeconds;

    /// <summary>
    /// Deserializes to false when the JSON omits it.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("isExtension")]
    public bool IsExtension;
}
