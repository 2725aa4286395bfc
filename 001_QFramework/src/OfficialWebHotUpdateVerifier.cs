/*
 * Checks that a file on disk matches its manifest record. It checks, in order, that the record and
 * the file exist, that the length equals Size when Size is positive, and that the SHA-256 matches
 * when one is given. A missing hash is accepted only when the caller passes allowMissingSha256.
 */
using System;
using System.IO;
using System.Security.Cryptography;

public static class OfficialWebHotUpdateVerifier
{
    public static bool VerifyFile(
        OfficialWebHotUpdateFileRecord record,
        string filePath,
        bool allowMissingSha256,
        out string error)
    {
        error = string.Empty;

        if (record == null)
        {
            error = "Hot update file record is null.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(filePath) || File.Exists(filePath) == false)
        {
            error = "Hot update file does not exist: " + filePath;
            return false;
        }

        var fileInfo = new FileInfo(filePath);
        if (record.Size > 0 && fileInfo.Length != record.Size)
        {
            error = "Hot update file size mismatch: " + record.Name;
            return false;
        }

        if (string.IsNullOrWhiteSpace(record.Sha256))
        {
            if (allowMissingSha256)
            {
                return true;
            }

            error = "Hot update file sha256 is empty: " + record.Name;
            return false;
        }

        // The expected hash is trimmed and compared ignoring case, so upper- or lowercase hex in
        // the manifest both match.
        var expected = record.Sha256.Trim();
        var actual = ComputeSha256(filePath);
        if (string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase) == false)
        {
            error = "Hot update file sha256 mismatch: " + record.Name;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns 64 lowercase hex characters. BitConverter yields pairs like AB-CD, and the dashes
    /// are removed before lowercasing.
    /// </summary>
    public static string ComputeSha256(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        using var hash = SHA256.Create();
        var bytes = hash.ComputeHash(stream);
        return BitConverter.ToString(bytes).Replace("-", string.Empty).ToLowerInvariant();
    }
}
