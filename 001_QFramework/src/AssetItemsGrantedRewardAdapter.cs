/*
 * Converts a JSON array of granted items into `PetTravelRewardDisplayItem` entries, accepting
 * several alternative key spellings for each field. `ConvertItemsToRewards` walks the array once
 * and keeps input order. Every field lookup goes through `ResolveToken`, which returns the first
 * key present with a non-null value, in the order given. `ResolveString`, `ResolvePositiveInt` and
 * `ResolveImageAsset` add type coercion and defaults on top of it. Entries are dropped if they are
 * not objects, have neither an id nor a title, or repeat an earlier id.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using QFramework;
using UnityEngine;

public static class AssetItemsGrantedRewardAdapter
{
	public static PetTravelRewardDisplayItem[] ConvertItemsToRewards(JArray items)
	{
		if (items == null || items.Count == 0)
		{
			return Array.Empty<PetTravelRewardDisplayItem>();
		}

		var rewards = new List<PetTravelRewardDisplayItem>(items.Count);
		// Ordinal comparison, so "Gem" and "gem" count as different ids.
		var seenIds = new HashSet<string>(StringComparer.Ordinal);

		for (var i = 0; i < items.Count; i++)
		{
			if (!(items[i] is JObject item))
			{
				continue;
			}

			// Key order decides precedence: when both `itemId` and `id` are present, `itemId`
			// wins.
			var rewardId = ResolveString(item, "itemId", "item_id", "rewardId", "reward_id", "id");
			var title = ResolveString(item, "displayName", "display_name", "title", "name");
			if (string.IsNullOrWhiteSpace(rewardId) && string.IsNullOrWhiteSpace(title))
			{
				continue;
			}

			// With a blank id the title becomes the dedupe key, so two id-less items titled "Coin"
			// collapse into one, while the output `rewardId` stays empty.
			var effectiveRewardId = string.IsNullOrWhiteSpace(rewardId) ? title : rewardId;
			if (!seenIds.Add(effectiveRewardId))
			{
				continue;
			}

			var rewardType = ResolveString(item, "itemType", "item_type", "rewardType", "reward_type", "type");
			// A missing quantity gives 1, a string such as "3" parses to 3, and a non-integer such
			// as 2.5 fails parsing and falls back to 1.
			var amount = ResolvePositiveInt(item, 1, "quantity", "count", "amount");
			var nameId = ResolveString(
				item,
				"nameId",
				"name_id",
				"displayNameId",
				"display_name_id",
				"titleId",
				"title_id"
			);

			rewards.Add(new PetTravelRewardDisplayItem
			{
				rewardId = rewardId,
				rewardType = rewardType,
				nameId = nameId,
				title = string.IsNullOrWhiteSpace(title) ? rewardId : title,
				amount = amount,
				itemIcon = ResolveImageAsset(item)
			});
		}

		return rewards.ToArray();
	}

	private static RemoteImageAsset ResolveImageAsset(JObject item)
	{
		var token = ResolveToken(
			item,
			"itemIcon",
			"item_icon",
			"icon"
		);

		if (token == null || token.Type == JTokenType.Null)
		{
			return null;
		}

		// An object icon is deserialized whole; if its `asset_id` comes out blank, it is re-read
		// through the `assetId` or `asset_id` keys.
		if (token is JObject iconObject)
		{
			try
			{
				var icon = iconObject.ToObject<RemoteImageAsset>() ?? new RemoteImageAsset();
				if (string.IsNullOrWhiteSpace(icon.asset_id))
				{
					icon.asset_id = ResolveString(iconObject, "assetId", "asset_id");
				}

				return icon;
			}
			catch (Exception)
			{
				return null;
			}
		}

		// Any non-object token, such as a string or a number, is treated as a URL.
		var iconUrl = token.Type == JTokenType.String
			? token.Value<string>()
			: token.ToString();
		if (string.IsNullOrWhiteSpace(iconUrl))
		{
			return null;
		}

		return new RemoteImageAsset
		{
			url = iconUrl.Trim(),
			variant = "items_granted"
		};
	}

	private static int ResolvePositiveInt(JObject item, int fallback, params string[] keys)
	{
		var token = ResolveToken(item, keys);
		if (token == null || token.Type == JTokenType.Null)
		{
			return fallback;
		}

		var value = token.Type == JTokenType.Integer
			? token.Value<int>()
			: int.TryParse(token.ToString(), out var parsedValue)
				? parsedValue
				: fallback;

		// The clamp also applies to the fallback and to parsed values, so a quantity of 0 or -5
		// becomes 1.
		return Mathf.Max(1, value);
	}

	private static string ResolveString(JObject item, params string[] keys)
	{
		var token = ResolveToken(item, keys);
		if (token == null || token.Type == JTokenType.Null)
		{
			return string.Empty;
		}

		// Non-string tokens use their JSON text, so the number 42 becomes "42".
		var value = token.Type == JTokenType.String
			? token.Value<string>()
			: token.ToString();

		// `ResolveToken` has already stopped at this key, so a whitespace-only value yields empty
		// rather than trying later aliases: {"itemId":" ","id":"x"} gives "".
		if (!string.IsNullOrWhiteSpace(value))
		{
			return value.Trim();
		}

		return string.Empty;
	}

	private static JToken ResolveToken(JObject item, params string[] keys)
	{
		if (item == null || keys == null)
		{
			return null;
		}

		for (var i = 0; i < keys.Length; i++)
		{
			var key = keys[i];
			// Blank alias names are skipped rather than used as lookup keys.
			if (string.IsNullOrWhiteSpace(key))
			{
				continue;
			}

			var token = item[key];
			// An explicit JSON null counts as absent, so the next alias is tried.
			if (token != null && token.Type != JTokenType.Null)
			{
				return token;
			}
		}

		return null;
	}
}
