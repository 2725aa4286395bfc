/*
 * Derives a stable cache key for a remote asset by hashing its id, variant and version with
 * SHA-256 and writing the digest as 64 lowercase hex characters.
 */
using System.Security.Cryptography;
using System.Text;

public static class RemoteImageHashUtility
{
    public static string BuildCacheKey(RemoteImageAsset asset)
    {
        if (asset == null)
        {
            return string.Empty;
        }

        // For asset_id "a1", variant "full" and version 3 this hashes "a1:full:3"; a null id or
        // variant hashes the same as an empty one.
        string raw = $"{asset.asset_id ?? string.Empty}:{asset.variant ?? string.Empty}:{asset.version}";
        return Sha256(raw);
    }

    public static string Sha256(string value)
    {
        using (SHA256 sha256 = SHA256.Create())
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
            byte[] hash = sha256.ComputeHash(bytes);
            StringBuilder builder = new StringBuilder(hash.Length * 2);
            for (int i = 0; i < hash.Length; i++)
            {
                builder.Append(hash[i].ToString("x2"));
            }

            return builder.ToString();
        }
    }
}
