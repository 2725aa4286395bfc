/*
 * Json.NET data shapes for the inventory endpoints: list and use responses, the use request body,
 * and the per-item record. Use responses accept several field spellings. Named properties bind
 * directly, and anything unmatched lands in an extension dictionary. ResolveItemId and
 * GetRemainingQuantity search the typed field first, then that dictionary, then the legacy field.
 * InventoryItemTypes normalises item-type strings for a membership test, and InventoryItemDto adds
 * small helpers for the icon and the displayed quantity.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

[Serializable]
public class InventoryListResponse
{
    /// <summary>
    /// code, message and data carry no JsonProperty, so Json.NET binds them by field name.
    /// </summary>
    public int code;
    public string message;
    public InventoryListData data;
}

[Serializable]
public class InventoryUseRequest
{
    [JsonProperty("itemId")]
    public string itemId;

    [JsonProperty("quantity")]
    public int quantity = 1;
}

[Serializable]
public class InventoryUseResponse
{
    public int code;
    public string message;
    public InventoryUseData data;
}

[Serializable]
public class InventoryUseData
{
    [JsonProperty("success")]
    public bool? success;

    [JsonProperty("biz_key")]
    public string bizKey;

    [JsonProperty("use_status")]
    public string useStatus;

    [JsonProperty("itemId")]
    public string itemId;

    [JsonProperty("before_quantity")]
    public int? beforeQuantity;

    [JsonProperty("after_quantity")]
    public int? afterQuantity;

    [JsonProperty("effect_result")]
    public object effectResult;

    [JsonProperty("idempotent_hit")]
    public bool? idempotentHit;

    // 兼容历史联调响应字段。物品背包扣减应优先使用 after_quantity。
    [JsonProperty("quantity")]
    public int? legacyQuantity;

    /// <summary>
    /// Json.NET fills this with every property that matched no member above, keyed by its JSON
    /// name. It stays null when there were none, which both lookup helpers check.
    /// </summary>
    [JsonExtensionData]
    private Dictionary<string, JToken> mAdditionalData;

    /// <summary>
    /// Returns the trimmed typed itemId when it has text. Otherwise it returns the first non-blank
    /// value under the extension keys item_id or itemID, and otherwise an empty string, never null.
    /// </summary>
    public string ResolveItemId()
    {
        if (!string.IsNullOrWhiteSpace(itemId))
        {
            return itemId.Trim();
        }
        return TryGetAdditionalString("item_id", "itemID");
    }

    /// <summary>
    /// The order is after_quantity, then the first usable extension key in the listed order, then
    /// legacy quantity, then 0. Example: {"remaining_quantity":"2","quantity":5} with no
    /// after_quantity gives 2, because the string token parses. A reply with only {"quantity":5}
    /// gives 5.
    /// </summary>
    public int GetRemainingQuantity()
    {
        if (afterQuantity.HasValue)
        {
            return afterQuantity.Value;
        }
        if (TryGetAdditionalInt(out int additionalAfterQuantity, "afterQuantity", "remainingQuantity",
                                "remaining_quantity", "remainQuantity", "remain_quantity"))
        {
            return additionalAfterQuantity;
        }
        if (legacyQuantity.HasValue)
        {
            return legacyQuantity.Value;
        }
        return 0;
    }

    /// <summary>
    /// Skips blank keys, missing keys and JSON nulls. Integer tokens are read directly, and any
    /// other token is tried as text, so "3" succeeds and "3.5" moves on to the next key. A failed
    /// parse leaves value at 0, which is what the caller sees when this returns false.
    /// </summary>
    private bool TryGetAdditionalInt(out int value, params string[] keys)
    {
        value = 0;
        if (mAdditionalData == null || keys == null)
        {
            return false;
        }

        for (int i = 0; i < keys.Length; ++i)
        {
            string key = keys[i];
            if (string.IsNullOrWhiteSpace(key) ||
                !mAdditionalData.TryGetValue(key, out JToken token) ||
                token == null ||
                token.Type == JTokenType.Null)
            {
                continue;
            }

            if (token.Type == JTokenType.Integer)
            {
                value = token.Value<int>();
                return true;
            }
            if (int.TryParse(token.ToString(), out value))
            {
                return true;
            }
        }

        return false;
    }

    private string TryGetAdditionalString(params string[] keys)
    {
        if (mAdditionalData == null || keys == null)
        {
            return string.Empty;
        }

        for (int i = 0; i < keys.Length; ++i)
        {
            string key = keys[i];
            if (string.IsNullOrWhiteSpace(key) ||
                !mAdditionalData.TryGetValue(key, out JToken token) ||
                token == null ||
                token.Type == JTokenType.Null)
            {
                continue;
            }

            // Non-string tokens use their JSON text, so an integer 42 yields "42".
            string value = token.Type == JTokenType.String
                ? token.Value<string>()
                : token.ToString();
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }
}

[Serializable]
public class InventoryListData
{
    public InventoryItemDto[] items;
}

public static class InventoryItemTypes
{
    public const string Food = "food";
    public const string Tool = "tool";
    public const string Charm = "charm";

    /// <summary>
    /// Trims, then compares ignoring case against food, tool, charm and travel_item. " FOOD " is
    /// true, and null or blank is false.
    /// </summary>
    public static bool IsTravelItemType(string itemType)
    {
        if (string.IsNullOrWhiteSpace(itemType))
        {
            return false;
        }
        string normalized = itemType.Trim();
        return string.Equals(normalized, Food, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(normalized, Tool, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(normalized, Charm, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(normalized, "travel_item", StringComparison.OrdinalIgnoreCase);
    }
}

[Serializable]
public class InventoryItemDto
{
    [JsonProperty("nameId")]
    public string nameId;

    [JsonProperty("descriptionId")]
    public string descriptionId;

    [JsonProperty("obtainedLocationId")]
    public string obtainedLocationId;

    [JsonProperty("itemId")]
    public string itemId;

    [JsonProperty("displayName")]
    public string displayName;  // 物品名字

    [JsonProperty("description")]
    public string description;

    [JsonProperty("displayDescription")]
    public string displayDescription;

    [JsonProperty("itemIcon")]
    public RemoteImageAsset itemIcon;

    [JsonProperty("itemType")]
    public string itemType;

    [JsonProperty("category")]
    public string category;

    [JsonProperty("preview")]
    public RemoteImageAsset preview;

    [JsonProperty("obtainedAt")]
    public string obtainedAt;

    [JsonProperty("obtainedLocation")]
    public string obtainedLocation;

    [JsonProperty("reddot")]
    public ItemRedDotRef reddot;

    [JsonProperty("consumable")]
    public bool consumable;

    [JsonProperty("affinityExp")]
    public int affinityExp;

    [JsonProperty("unlockAffinityLevel")]
    public int unlockAffinityLevel;

    [JsonProperty("quantity")]
    public int quantity;

    [JsonProperty("virtualQuantity")]
    public int virtualQuantity;

    [JsonProperty("owned")]
    public bool owned;

    [JsonProperty("source")]
    public string source;

    [JsonProperty("monthlyUnlocked")]
    public bool monthlyUnlocked;

    [JsonProperty("available")]
    public bool? available;

    [JsonProperty("unavailableReason")]
    public string unavailableReason;

    [JsonProperty("locked")]
    public bool locked;

    [JsonProperty("expiresAt")]
    public string expiresAt;

    /// <summary>
    /// The six expiry fields each hold one spelling the payload may use. Nothing here picks one, so
    /// readers have to check all of them.
    /// </summary>
    [JsonProperty("expires_at")]
    public string expiresAtSnake;

    [JsonProperty("expireAt")]
    public string expireAt;

    [JsonProperty("expire_at")]
    public string expireAtSnake;

    [JsonProperty("validUntil")]
    public string validUntil;

    [JsonProperty("valid_until")]
    public string validUntilSnake;

    [JsonProperty("metadata")]
    public Dictionary<string, string> metadata;

    /// <summary>
    /// Returns itemIcon only; preview is not used as a fallback.
    /// </summary>
    public RemoteImageAsset GetPreferredIconAsset()
    {
        return itemIcon;
    }

    public int GetDisplayQuantity()
    {
        // Negative counts are clamped to 0 before adding, so quantity -1 with virtualQuantity 2
        // displays 2.
        return Math.Max(0, quantity) + Math.Max(0, virtualQuantity);
    }
}
