/*
 * Loads a hot update once per process. AOT metadata files listed in the manifest are registered
 * first, then every hot update DLL is loaded in manifest order, and a public static entry method
 * on the last loaded assembly is invoked. TryLoadFromDirectory wraps these steps and turns any
 * exception into an error string. When the runtime flag is off, it reports success without loading
 * anything.
 */
using System;
using System.IO;
using System.Reflection;
using HybridCLR;

public static class HybridCLRLoadSystem
{
    /// <summary>
    /// Set only after the entry method returns, so a failed attempt can be run again.
    /// </summary>
    private static bool sLoaded;

    public static bool TryLoadFromDirectory(
        string directory,
        OfficialWebHotUpdateManifest manifest,
        out string error)
    {
        error = string.Empty;
        // Disabled hot update counts as success, with an empty error.
        if (!OfficialWebHotUpdateRuntime.IsEnabled) return true;
        if (sLoaded) return true;
        if (manifest == null)
        {
            error = "Hot update manifest is null.";
            return false;
        }
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
        {
            error = "Hot update directory was not found: " + directory;
            return false;
        }

        try
        {
            LoadAotMetadata(directory, manifest);
            var hotUpdateAssembly = LoadHotUpdateAssemblies(directory, manifest);
            InvokeEntry(hotUpdateAssembly, manifest);
            sLoaded = true;
            return true;
        }
        catch (Exception exception)
        {
            error = exception.Message;
            return false;
        }
    }

    private static void LoadAotMetadata(
        string directory,
        OfficialWebHotUpdateManifest manifest)
    {
        foreach (var record in manifest.GetFilesByKind("aotMetadata"))
        {
            var filePath = OfficialWebHotUpdateCache.GetFilePath(directory, record);
            // Missing metadata files are skipped, while a missing DLL aborts the load.
            if (!File.Exists(filePath)) continue;
            var bytes = File.ReadAllBytes(filePath);
            var errorCode = RuntimeApi.LoadMetadataForAOTAssembly(
                bytes,
                HomologousImageMode.SuperSet);
            // Metadata already loaded counts as success, so registering it twice does not fail.
            if (errorCode != LoadImageErrorCode.OK && errorCode != LoadImageErrorCode.HOMOLOGOUS_ASSEMBLY_HAS_LOADED)
            {
                throw new InvalidOperationException(
                    "Load AOT metadata failed: " + record.Name + " | " + errorCode);
            }
        }
    }

    private static Assembly LoadHotUpdateAssemblies(
        string directory,
        OfficialWebHotUpdateManifest manifest)
    {
        // Only the last DLL in manifest order supplies the entry point, so the order of the
        // manifest matters.
        Assembly lastAssembly = null;
        foreach (var record in manifest.GetFilesByKind("hotUpdateDll"))
        {
            var filePath = OfficialWebHotUpdateCache.GetFilePath(directory, record);
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("Hot update dll was not found: " + filePath, filePath);
            }
            lastAssembly = Assembly.Load(File.ReadAllBytes(filePath));
        }
        if (lastAssembly == null)
        {
            throw new InvalidOperationException("No hot update dll was loaded.");
        }
        return lastAssembly;
    }

    private static void InvokeEntry(Assembly assembly, OfficialWebHotUpdateManifest manifest)
    {
        // Blank manifest fields fall back to a fixed default type name and to "Start".
        var typeName = string.IsNullOrWhiteSpace(manifest.EntryType)
            ? "ObviTro.HotUpdate.HotUpdateEntry"
            : manifest.EntryType;
        var methodName = string.IsNullOrWhiteSpace(manifest.EntryMethod)
            ? "Start"
            : manifest.EntryMethod;
        var entryType = assembly.GetType(typeName);
        if (entryType == null)
        {
            throw new MissingMemberException("Hot update entry type was not found: " + typeName);
        }
        var method = entryType.GetMethod(
            methodName,
            BindingFlags.Public | BindingFlags.Static);
        if (method == null)
        {
            throw new MissingMethodException(typeName, methodName);
        }
        // The entry is called with no instance and no arguments; exceptions it throws come back
        // wrapped by reflection, so the caller's error string holds the wrapper's message.
        method.Invoke(null, null);
    }
}
