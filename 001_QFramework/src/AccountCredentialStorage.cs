using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;

/// <summary>
/// Keeps the credential snapshot as JSON in one file. Load returns null when there is no file and
/// throws when the file cannot be read or holds no snapshot of a known layout; Save replaces the
/// file in one step, so a crash mid-write leaves the previous snapshot. AccountSessionModel catches
/// both and blocks requests.
/// </summary>
public sealed class AccountCredentialStorage : IAccountCredentialStorage
{
    private const int CurrentVersion = 1;
    private readonly string mPath;

    public AccountCredentialStorage(string path)
    {
        mPath = path;
    }

    public AccountCredentialSnapshot Load()
    {
        if (!File.Exists(mPath)) return null;
        var snapshot = JsonConvert.DeserializeObject<AccountCredentialSnapshot>(File.ReadAllText(mPath, Encoding.UTF8));
        if (snapshot == null) throw new InvalidDataException("Credential file is empty: " + mPath);
        // A layout written by another version cannot be trusted field by field.
        if (snapshot.Version != CurrentVersion)
            throw new InvalidDataException("Credential file layout " + snapshot.Version + " is not supported.");
        if (snapshot.Revocations == null) snapshot.Revocations = new List<AccountPendingRevocation>();
        return snapshot;
    }

    public void Save(AccountCredentialSnapshot credentials)
    {
        if (credentials == null) throw new ArgumentNullException(nameof(credentials));
        var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(credentials));
        var folder = Path.GetDirectoryName(mPath);
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        var temp = mPath + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes, 0, bytes.Length);
                // The data reaches the disk before the rename publishes it.
                stream.Flush(true);
            }
            if (File.Exists(mPath)) File.Replace(temp, mPath, null);
            else File.Move(temp, mPath);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    public void Clear()
    {
        if (File.Exists(mPath)) File.Delete(mPath);
    }
}
