/*
 * Converts between the variant strings in asset data and RemoteImageVariant values, and names the
 * cache folder for each variant.
 */
using System;
using UnityEngine;

public static class RemoteImageVariantUtility
{
    public static RemoteImageVariant Parse(string variant)
    {
        if (string.IsNullOrWhiteSpace(variant))
        {
            return RemoteImageVariant.Unknown;
        }

        // Matching trims and ignores case, so " Banner " parses to Banner; a blank or unrecognised
        // string gives Unknown.
        switch (variant.Trim().ToLowerInvariant())
        {
            case "icon_small":
                return RemoteImageVariant.IconSmall;
            case "icon_large":
                return RemoteImageVariant.IconLarge;
            case "thumbnail":
                return RemoteImageVariant.Thumbnail;
            case "preview":
                return RemoteImageVariant.Preview;
            case "full":
                return RemoteImageVariant.Full;
            case "banner":
                return RemoteImageVariant.Banner;
            case "background":
                return RemoteImageVariant.Background;
            case "avatar":
                return RemoteImageVariant.Avatar;
            default:
                return RemoteImageVariant.Unknown;
        }
    }

    public static string ToFolderName(RemoteImageVariant variant)
    {
        switch (variant)
        {
            case RemoteImageVariant.IconSmall:
                return "icon_small";
            case RemoteImageVariant.IconLarge:
                return "icon_large";
            case RemoteImageVariant.Thumbnail:
                return "thumbnail";
            case RemoteImageVariant.Preview:
                return "preview";
            case RemoteImageVariant.Full:
                return "full";
            case RemoteImageVariant.Banner:
                return "banner";
            case RemoteImageVariant.Avatar:
                return "avatar";
            // Background shares the "common" folder with Unknown and any other value, so their
            // files sit in one directory; their keys still differ because the variant string is
            // part of the hash.
            case RemoteImageVariant.Background:
                return "common";
            default:
                return "common";
        }
    }
}
