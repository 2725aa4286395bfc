using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace ObviTro.HotUpdate.Bootstrap
{
    /// <summary>
    /// Installs the Work side package (ObviTroServices/zhaozhao-desktop beside the app) into a
    /// working copy under persistentDataPath, so the helper never runs from the install folder.
    /// Every install goes into a new folder and becomes current only after each file listed in
    /// checksums.json has matched its SHA-256; a package that does not match is refused. Folders
    /// that are no longer current are retired and removed at the next launch, when nothing runs
    /// from them.
    /// </summary>
    public static class ClawPackageDeployment
    {
        private const string ManifestName = "frontend-manifest.json";
        /// <summary>
        /// Holds the folder name (a GUID) of the current install.
        /// </summary>
        private const string CurrentMarkerName = "current.txt";
        /// <summary>
        /// Entries may be written relative to the app folder; inside the package they are relative
        /// to its root, as the manager also reads them in deployment mode.
        /// </summary>
        private const string PlayerServicePrefix = "ObviTroServices/zhaozhao-desktop/";

        /// <summary>
        /// Install and cleanup never overlap, so cleanup cannot remove a folder being filled.
        /// </summary>
        private static readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// The helper is a Windows program started through Win32 pipes; elsewhere Work is
        /// unavailable.
        /// </summary>
        public static bool WorkEnabled =>
            Application.platform == RuntimePlatform.WindowsPlayer ||
            Application.platform == RuntimePlatform.WindowsEditor;

        private static string WorkRoot =>
            Path.Combine(Application.persistentDataPath, "ObviTroServices", "zhaozhao-desktop");

        public static bool HasInstalledPackage()
        {
            return ResolveCurrent(WorkRoot) != null;
        }

        /// <summary>
        /// Installs or updates from sourceDirectory, or keeps the current install when the source
        /// holds the same manifest and checksums. onProgress is called from a worker thread.
        /// </summary>
        public static Task<ClawDeploymentResult> PrepareAsync(string sourceDirectory,
            CancellationToken cancellationToken, Action<ClawDeploymentProgress> onProgress)
        {
            // persistentDataPath is read here on the calling thread; the work runs on the pool.
            var workRoot = WorkRoot;
            return Task.Run(() =>
            {
                Gate.Wait();
                try
                {
                    return Prepare(sourceDirectory, workRoot, cancellationToken, onProgress);
                }
                finally
                {
                    Gate.Release();
                }
            });
        }

        /// <summary>
        /// Removes every work folder except the current install. Returns the first error, or null;
        /// a folder still in use is left for the next launch.
        /// </summary>
        public static Task<string> CleanupRetiredWorkAsync()
        {
            var workRoot = WorkRoot;
            return Task.Run(() =>
            {
                Gate.Wait();
                try
                {
                    if (!Directory.Exists(workRoot))
                    {
                        return null;
                    }
                    var current = ResolveCurrent(workRoot);
                    string error = null;
                    foreach (var folder in Directory.GetDirectories(workRoot))
                    {
                        if (string.Equals(folder, current, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        try
                        {
                            Directory.Delete(folder, true);
                        }
                        catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
                        {
                            error = error ?? Path.GetFileName(folder) + ": " + exception.Message;
                        }
                    }
                    return error;
                }
                catch (Exception exception)
                {
                    return exception.Message;
                }
                finally
                {
                    Gate.Release();
                }
            });
        }

        private static ClawDeploymentResult Prepare(string sourceDirectory, string workRoot,
            CancellationToken cancellationToken, Action<ClawDeploymentProgress> onProgress)
        {
            var current = ResolveCurrent(workRoot);
            if (string.IsNullOrEmpty(sourceDirectory) || !File.Exists(Path.Combine(sourceDirectory, ManifestName)))
            {
                // Nothing to install from: the installed package is used as it is.
                return current != null
                    ? new ClawDeploymentResult { PackageRoot = current }
                    : new ClawDeploymentResult { Error = "package_missing" };
            }
            if (current != null && IsSamePackage(sourceDirectory, current))
            {
                return new ClawDeploymentResult { PackageRoot = current };
            }

            var phase = current == null ? ClawDeploymentPhase.Installing : ClawDeploymentPhase.Updating;
            var target = Path.Combine(workRoot, Guid.NewGuid().ToString("N"));
            try
            {
                Install(sourceDirectory, target, phase, cancellationToken, onProgress);
                WriteCurrent(workRoot, target);
                Debug.Log("[ClawDeployment] " + phase + " finished: " + target);
                return new ClawDeploymentResult { PackageRoot = target };
            }
            catch (OperationCanceledException)
            {
                onProgress?.Invoke(new ClawDeploymentProgress("正在取消并清理安装文件，请稍候", false,
                    phase: ClawDeploymentPhase.CancellationCleanup));
                TryDelete(target);
                return new ClawDeploymentResult { Cancelled = true };
            }
            catch (Exception exception)
            {
                TryDelete(target);
                Debug.LogWarning("[ClawDeployment] " + phase + " failed: " + exception.Message);
                // A failed update leaves the current install in place, and it still opens.
                return current != null
                    ? new ClawDeploymentResult { PackageRoot = current, Warning = "朝朝 claw 更新失败，已打开当前安装的版本" }
                    : new ClawDeploymentResult { Error = exception.Message };
            }
        }

        /// <summary>
        /// Copies the whole source folder, then checks every listed file in the copy. Copying and
        /// checking each count toward the percentage by bytes.
        /// </summary>
        private static void Install(string source, string target, ClawDeploymentPhase phase,
            CancellationToken cancellationToken, Action<ClawDeploymentProgress> onProgress)
        {
            var message = phase == ClawDeploymentPhase.Updating ? "正在更新朝朝" : "正在安装朝朝";
            var entries = ReadChecksumEntries(source);
            var files = Directory.GetFiles(source, "*", SearchOption.AllDirectories);
            long total = 0;
            foreach (var file in files)
            {
                total += new FileInfo(file).Length;
            }
            foreach (var entry in entries)
            {
                var listed = ResolveInside(source, entry.Path);
                if (listed == null || !File.Exists(listed))
                {
                    throw new InvalidDataException("checksum_file_missing");
                }
                total += new FileInfo(listed).Length;
            }

            long done = 0;
            int reported = -1;
            void Advance(long bytes)
            {
                done += bytes;
                var percent = (int)(done * 100 / Math.Max(1L, total));
                if (percent == reported)
                {
                    return;
                }
                reported = percent;
                onProgress?.Invoke(new ClawDeploymentProgress(message, true, percent, phase));
            }

            Advance(0);
            var buffer = new byte[81920];
            foreach (var file in files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var destination = Path.Combine(target, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                using (var input = File.OpenRead(file))
                using (var output = File.Create(destination))
                {
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        output.Write(buffer, 0, read);
                        Advance(read);
                    }
                }
            }

            foreach (var entry in entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var path = ResolveInside(target, entry.Path);
                if (path == null || !File.Exists(path))
                {
                    throw new InvalidDataException("checksum_file_missing");
                }
                if (!string.Equals(OfficialWebHotUpdateVerifier.ComputeSha256(path), entry.Sha256.Trim(),
                        StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("checksum_mismatch");
                }
                Advance(new FileInfo(path).Length);
            }
        }

        /// <summary>
        /// Reads the checksum list the manifest names, as ZhaozhaoDesktopManager reads it.
        /// </summary>
        private static List<ZhaozhaoChecksumEntry> ReadChecksumEntries(string packageRoot)
        {
            var checksumsPath = ResolveInside(packageRoot, ReadManifest(packageRoot).Checksums);
            if (checksumsPath == null || !File.Exists(checksumsPath))
            {
                throw new InvalidDataException("checksums_missing");
            }
            if (!ZhaozhaoDesktopManager.TryReadChecksumEntries(checksumsPath, out var entries, out var error))
            {
                throw new InvalidDataException(error);
            }
            if (entries.Count == 0)
            {
                throw new InvalidDataException("checksums_empty");
            }
            return entries;
        }

        /// <summary>
        /// Full path of an entry inside root, or null for a rooted path or one that leaves root.
        /// </summary>
        private static string ResolveInside(string root, string relativePath)
        {
            var normalized = (relativePath ?? string.Empty).Trim().Replace('\\', '/');
            if (normalized.StartsWith(PlayerServicePrefix, StringComparison.OrdinalIgnoreCase))
            {
                normalized = normalized.Substring(PlayerServicePrefix.Length);
            }
            if (normalized.Length == 0 || Path.IsPathRooted(normalized))
            {
                return null;
            }
            var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var candidate = Path.GetFullPath(Path.Combine(fullRoot, normalized.Replace('/', Path.DirectorySeparatorChar)));
            return candidate.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                ? candidate
                : null;
        }

        /// <summary>
        /// The same manifest and checksum list mean the same package, since the list covers its
        /// files.
        /// </summary>
        private static bool IsSamePackage(string source, string installed)
        {
            try
            {
                var checksums = ReadManifest(source).Checksums;
                return SameFile(Path.Combine(source, ManifestName), Path.Combine(installed, ManifestName))
                       && SameFile(ResolveInside(source, checksums), ResolveInside(installed, checksums));
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is InvalidDataException)
            {
                return false;
            }
        }

        private static ZhaozhaoDesktopManifest ReadManifest(string packageRoot)
        {
            ZhaozhaoDesktopManifest manifest;
            try
            {
                manifest = JsonConvert.DeserializeObject<ZhaozhaoDesktopManifest>(
                    File.ReadAllText(Path.Combine(packageRoot, ManifestName), Encoding.UTF8));
            }
            catch (JsonException exception)
            {
                throw new InvalidDataException("manifest_parse_failed: " + exception.Message);
            }
            if (manifest == null)
            {
                throw new InvalidDataException("manifest_empty");
            }
            manifest.ApplyDefaults();
            return manifest;
        }

        private static bool SameFile(string a, string b)
        {
            return a != null && b != null && File.Exists(a) && File.Exists(b)
                   && OfficialWebHotUpdateVerifier.ComputeSha256(a) == OfficialWebHotUpdateVerifier.ComputeSha256(b);
        }

        /// <summary>
        /// The current install, or null when none is recorded or its folder has no manifest.
        /// </summary>
        private static string ResolveCurrent(string workRoot)
        {
            var marker = Path.Combine(workRoot, CurrentMarkerName);
            if (!File.Exists(marker))
            {
                return null;
            }
            var name = File.ReadAllText(marker).Trim();
            if (!Guid.TryParseExact(name, "N", out _))
            {
                return null;
            }
            var folder = Path.Combine(workRoot, name);
            return File.Exists(Path.Combine(folder, ManifestName)) ? folder : null;
        }

        /// <summary>
        /// Written to a temporary file and swapped in, so the marker never names a half-written
        /// value.
        /// </summary>
        private static void WriteCurrent(string workRoot, string folder)
        {
            var marker = Path.Combine(workRoot, CurrentMarkerName);
            var temporary = marker + ".tmp";
            File.WriteAllText(temporary, Path.GetFileName(folder));
            if (File.Exists(marker))
            {
                File.Replace(temporary, marker, null);
            }
            else
            {
                File.Move(temporary, marker);
            }
        }

        private static void TryDelete(string folder)
        {
            try
            {
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                // A folder that is not the current install is removed by the next launch's cleanup.
            }
        }
    }
}
