/*
 * Classifies API routes against a fixed path list and reshapes JSON response text according to
 * that result. Supports compares the path, without its query, with a set of GET routes and one
 * POST route. PrepareResponse enforces the archive unlock flags on supported routes, or strips a
 * fixed set of id and locale fields at every depth on unsupported ones, then re-serializes the
 * JSON compactly.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

public static class LocalizationWire
{
    public const string Header = "X-Localization-Version";

    public static bool Supports(string path, AIHttpMethod method)
    {
        // Only the part before the first '?' is compared, so Get with "/game/travel/tips?page=1"
        // matches.
        path = (path ?? "").Split('?')[0];
        if (method == AIHttpMethod.Post)
        {
            return path == "/game/travel/letter/detail";
        }
        // Methods other than Get and Post never match; the prefix entries accept any sub-path,
        // such as "/game/travel/footprints/countries/42".
        return method == AIHttpMethod.Get &&
               (path == "/game/subscription" || path == "/payment/v2/orders" ||
                path == "/payment/v2/catalog" ||
                path == "/asset/inventory/list" || path == "/game/wallpaper/overview" ||
                path == "/game/travel/home" || path == "/game/travel/detail" ||
                path == "/game/travel/footprints/overview" ||
                path.StartsWith("/game/travel/footprints/countries/", StringComparison.Ordinal) ||
                path == "/game/travel/footprints/regions" ||
                path.StartsWith("/game/travel/footprints/regions/", StringComparison.Ordinal) ||
                path == "/game/travel/tips" ||
                path == "/game/travel/archive" ||
                path == "/game/travel/letter/list");
    }

    public static string PrepareResponse(string json, bool supported, bool archive)
    {
        // Throws on invalid JSON or on a root that is not an object.
        var root = JObject.Parse(json);
        // On supported archive responses, every entry in data.items must carry a boolean
        // isUnlocked; a single missing or non-boolean flag throws FormatException.
        if (supported && archive)
        {
            var items = root["data"]?["items"] as JArray;
            if (items != null)
            {
                foreach (var item in items)
                {
                    var value = item?["isUnlocked"];
                    if (value == null || value.Type != JTokenType.Boolean)
                    {
                        throw new FormatException("Missing archive unlock state.");
                    }
                }
            }
        }
        // Supported responses keep their content and are only reformatted without whitespace.
        if (!supported)
        {
            Strip(root, archive);
        }
        return root.ToString(Newtonsoft.Json.Formatting.None);
    }

    private static void Strip(JToken token, bool archive)
    {
        if (token is JObject obj)
        {
            // ToArray takes a snapshot of the properties so that removing one does not disturb the
            // loop.
            foreach (var property in obj.Properties().ToArray())
            {
                // Any name ending in "NameId", such as countryNameId, is removed too, and
                // isUnlocked is removed only when archive is true; removed values are not
                // descended into.
                if (property.Name == "textParams" || property.Name == "contentLocale" ||
                    property.Name == "placeDisplayName" ||
                    property.Name == "nameId" || property.Name == "descriptionId" ||
                    property.Name == "obtainedLocationId" ||
                    property.Name.EndsWith("NameId", StringComparison.Ordinal) ||
                    property.Name == "heroTitleId" || property.Name == "discountLabelId" ||
                    property.Name == "statusTextId" || property.Name == "historySpotTextId" ||
                    property.Name == "titleId" || property.Name == "feelingId" ||
                    property.Name == "detailDescriptionId" ||
                    (archive && property.Name == "isUnlocked"))
                {
                    property.Remove();
                    continue;
                }
                Strip(property.Value, archive);
            }
            return;
        }
        if (token is JArray arr)
        {
            foreach (var value in arr)
            {
                Strip(value, archive);
            }
        }
    }
}
