/*
 * Serializable holders for equipment and travel-item realtime messages, filled by the equipment
 * realtime handler and carried inside commands. A new instance has no null strings or arrays; only
 * Effects starts as null. RawDataJson keeps the whole data object as compact JSON.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class TravelEquipmentStatusNotification
{
    public string MessageId = string.Empty;
    public Dictionary<string, TravelEquipmentSlotDto> Slots = new Dictionary<string, TravelEquipmentSlotDto>();
    public string RawDataJson = string.Empty;
}

[Serializable]
public class TravelEquipmentSlotDto
{
    /// <summary>
    /// True when the slot value was JSON null or its item id was blank.
    /// </summary>
    public bool IsEmpty;
    public string ItemId = string.Empty;
}

[Serializable]
public class TravelItemChangeResponseNotification
{
    public string MessageId = string.Empty;
    public bool Success;
    public string ItemId = string.Empty;
    public string Action = string.Empty;
    public string Slot = string.Empty;
    public TravelItemChangeEffectsDto Effects;
    public string RawDataJson = string.Empty;
}

[Serializable]
public class TravelItemChangeEntitlementNotification
{
    public string MessageId = string.Empty;
    public string Reason = string.Empty;
    public string[] RemovedItemIds = Array.Empty<string>();
    public string[] CurrentItemIds = Array.Empty<string>();
    public long ChangedAt;
    public string RawDataJson = string.Empty;
}

[Serializable]
public class TravelItemChangeEffectsDto
{
    public string[] UnlockedSpots = Array.Empty<string>();
    public string[] ExpandedEventCategories = Array.Empty<string>();
    public string Message = string.Empty;
}
