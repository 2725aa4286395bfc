/*
 * Manages the on-disk folders of the official hot update channel under the persistent data path.
 * Downloads go into pending; a commit turns current into backup and pending into current, and a
 * restore moves backup back over current. Every delete and move first checks with EnsureInsideRoot
 * that the target resolves under the channel root. PreparePending has to run before files are
 * written, and a commit throws if pending is missing.
 */
using System;
using System.IO;
using UnityEngine;

public static class OfficialWebHotUpdateCache
{
    private const string RootFolderName = "HotUpdate";
    private const string ChannelFolderName = "official";
    private const string CurrentFolderName = "current";
    private const string PendingFolderName = "pending";
    private const string BackupFolderName = "backup";

    public static string RootDirectory
    {
        get { return Path.Combine(Application.persistentDataPath, RootFolderName, ChannelFolderName); }
    }

    public static string CurrentDirectory
    {
        get { return Path.Combine(RootDirectory, CurrentFolderName); }
    }

    public static string PendingDirectory
    {
        get { return Path.Combine(RootDirectory, PendingFolderName); }
    }

    public static string BackupDirectory
    {
        get { return Path.Combine(RootDirectory, BackupFolderName); }
    }

    public static string CurrentManifestPath
    {
        get { return Path.Combine(CurrentDirectory, "hotupdate-manifest.json"); }
    }

    public static string PendingManifestPath
    {
        get { return Path.Combine(PendingDirectory, "hotupdate-manifest.json"); }
    }

    public static string GetFilePath(string directory, OfficialWebHotUpdateFileRecord record)
    {
        // Joins the folder with the record's SafeFileName, not its raw name.
        return Path.Combine(directory, record.SafeFileName);
    }

    public static void PreparePending()
    {
        EnsureInsideRoot(PendingDirectory);
        // Leftovers from an earlier download are wiped so pending starts empty.
        DeleteDirectoryIfExists(PendingDirectory);
        Directory.CreateDirectory(PendingDirectory);
    }

    public static bool HasCurrentManifest()
    {
        return File.Exists(CurrentManifestPath);
    }

    public static void CommitPendingToCurrent()
    {
        EnsureInsideRoot(PendingDirectory);
        EnsureInsideRoot(CurrentDirectory);
        EnsureInsideRoot(BackupDirectory);
        if (!Directory.Exists(PendingDirectory))
        {
            throw new DirectoryNotFoundException(
                "Pending hot update directory was not found: " + PendingDirectory);
        }
        // Any older backup is dropped, so only one earlier generation is kept.
        DeleteDirectoryIfExists(BackupDirectory);
        if (Directory.Exists(CurrentDirectory))
        {
            // Current is moved aside first because Directory.Move fails when the target folder
            // already exists.
            Directory.Move(CurrentDirectory, BackupDirectory);
        }
        Directory.Move(PendingDirectory, CurrentDirectory);
    }

    public static bool RestoreBackupToCurrent()
    {
        EnsureInsideRoot(CurrentDirectory);
        EnsureInsideRoot(BackupDirectory);
        if (!Directory.Exists(BackupDirectory)) return false;
        // Current is deleted so the move into its place can succeed.
        DeleteDirectoryIfExists(CurrentDirectory);
        Directory.Move(BackupDirectory, CurrentDirectory);
        return true;
    }

    public static void DeletePending()
    {
        DeleteDirectoryIfExists(PendingDirectory);
    }

    private static void DeleteDirectoryIfExists(string directory)
    {
        EnsureInsideRoot(directory);
        if (Directory.Exists(directory)) Directory.Delete(directory, true);
    }

    private static void EnsureInsideRoot(string path)
    {
        // Trailing separators are trimmed from the root, and the check is a case-insensitive
        // prefix match on full paths.
        var root = Path.GetFullPath(RootDirectory).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
        var fullPath = Path.GetFullPath(path);
        if (!fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "Hot update cache path is outside root: " + fullPath);
        }
    }
}
