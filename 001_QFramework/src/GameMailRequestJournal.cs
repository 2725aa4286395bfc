/*
 * Persists one pending mail request as a JSON file whose name is a SHA-256 hash of the environment
 * and account namespace, so each pair gets its own file. Load returns null when the file is absent
 * and throws when the stored request fails validation. Save writes a temporary file, flushes it to
 * disk and then moves it into place.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

public sealed class GameMailRequestJournal
{
    private readonly string mPath;

    public GameMailRequestJournal(string directory, string environment, string accountNamespace)
    {
        if (string.IsNullOrWhiteSpace(accountNamespace))
            throw new ArgumentException("Missing stable account namespace");
        using (var sha = SHA256.Create())
        {
            // Produces 64 hex characters without dashes; the newline separator keeps the pairs
            // "ab","c" and "a","bc" from hashing alike.
            var key = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(environment + "\n" + accountNamespace))).Replace("-", "");
            mPath = Path.Combine(directory, key + ".json");
        }
    }

    public GameMailPendingRequest Load()
    {
        if (!File.Exists(mPath)) return null;
        var value = JsonConvert.DeserializeObject<GameMailPendingRequest>(File.ReadAllText(mPath));
        // A file holding JSON null deserializes to null and is returned as no pending request, not
        // rejected.
        if (value != null && !GameMailApi.ValidRequest(value)) throw new FormatException("Invalid mail recovery journal");
        return value;
    }

    public void Save(GameMailPendingRequest request)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(mPath));
        var temp = mPath + ".tmp";
        using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(request));
            output.Write(bytes, 0, bytes.Length);
            output.Flush(true);
        }
        // File.Replace requires the destination to exist, so Move is used for the first save.
        if (File.Exists(mPath)) File.Replace(temp, mPath, null);
        else File.Move(temp, mPath);
    }
}
