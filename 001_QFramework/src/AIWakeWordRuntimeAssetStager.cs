/*
 * Makes sure the wake-word engine gets model and keywords paths made only of ASCII characters.
 * Prepare resolves and checks every source path and returns them unchanged when all are ASCII.
 * Otherwise it picks the first writable ASCII cache root and copies the model files into a
 * content-keyed folder that persists and is reused. The keywords file goes into a fresh per-call
 * session folder. The returned AIWakeWordRuntimeAssetStaging keeps both original and effective
 * paths, and disposing it deletes only the session folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

internal static class AIWakeWordRuntimeAssetStager
{
    private const string CacheEnvironmentVariable = "OBVITRO_SHERPA_CACHE";

    /// <summary>
    /// A null request throws ArgumentNullException; a missing directory, keywords file or model
    /// file throws a not-found exception. Only the non-ASCII parts are staged: with an ASCII model
    /// directory and a non-ASCII keywords path, the original model directory is kept and only the
    /// keywords file is copied.
    /// </summary>
    public static AIWakeWordRuntimeAssetStaging Prepare(AIWakeWordRuntimeAssetStagingRequest request)
    {
        if (request == null)
        {
            throw new ArgumentNullException("request");
        }

        string sourceModelDirectory = RequireDirectory(request.SourceModelDirectory, "sherpa 模型目录");
        string sourceKeywordsFile = RequireFile(request.KeywordsFilePath, "关键词文件");
        // Each model file is the named file if it exists. Otherwise it is the first file in the
        // model directory's top level that matches the pattern, such as any encoder*.onnx when the
        // configured encoder name is absent.
        string sourceTokens = ResolveRequiredModelFile(sourceModelDirectory, request.TokensFileName, "tokens*.txt", "tokens 文件");
        string sourceEncoder = ResolveRequiredModelFile(sourceModelDirectory, request.EncoderFileName, "encoder*.onnx", "encoder 模型");
        string sourceDecoder = ResolveRequiredModelFile(sourceModelDirectory, request.DecoderFileName, "decoder*.onnx", "decoder 模型");
        string sourceJoiner = ResolveRequiredModelFile(sourceModelDirectory, request.JoinerFileName, "joiner*.onnx", "joiner 模型");

        // One character above 0x7F in the directory or in any model file path sends all four model
        // files to the cache.
        bool modelPathNeedsAscii = ContainsNonAscii(sourceModelDirectory)
            || ContainsNonAscii(sourceTokens)
            || ContainsNonAscii(sourceEncoder)
            || ContainsNonAscii(sourceDecoder)
            || ContainsNonAscii(sourceJoiner);
        bool keywordsPathNeedsAscii = ContainsNonAscii(sourceKeywordsFile);

        if (!modelPathNeedsAscii && !keywordsPathNeedsAscii)
        {
            return AIWakeWordRuntimeAssetStaging.CreateOriginal(sourceModelDirectory, sourceKeywordsFile);
        }

        // The cache root is resolved once and shared by the model cache and the keyword session
        // folder.
        string cacheRoot = ResolveAsciiWritableCacheRoot(sourceModelDirectory);
        string effectiveModelDirectory = sourceModelDirectory;
        if (modelPathNeedsAscii)
        {
            effectiveModelDirectory = StageModelFiles(cacheRoot, sourceModelDirectory, new[]
            {
                sourceTokens,
                sourceEncoder,
                sourceDecoder,
                sourceJoiner
            });
        }

        string effectiveKeywordsFile = sourceKeywordsFile;
        string keywordSessionDirectory = null;
        if (keywordsPathNeedsAscii)
        {
            // A new GUID per call gives each staging its own keywords copy, so disposing one never
            // deletes another's file.
            keywordSessionDirectory = Path.Combine(cacheRoot, "KeywordSessions", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(keywordSessionDirectory);
            effectiveKeywordsFile = Path.Combine(keywordSessionDirectory, Path.GetFileName(sourceKeywordsFile));
            CopyIfChanged(sourceKeywordsFile, effectiveKeywordsFile);
        }

        return AIWakeWordRuntimeAssetStaging.CreateStaged(
            sourceModelDirectory,
            sourceKeywordsFile,
            effectiveModelDirectory,
            effectiveKeywordsFile,
            cacheRoot,
            modelPathNeedsAscii,
            keywordsPathNeedsAscii,
            keywordSessionDirectory);
    }

    /// <summary>
    /// Tests UTF-16 code units: null or empty gives false, and any unit above 0x7F, such as a CJK
    /// ideograph, gives true.
    /// </summary>
    internal static bool ContainsNonAscii(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return false;
        }

        for (int i = 0; i < value.Length; i++)
        {
            if (value[i] > 0x7f)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Copies each file by its file name alone into one folder, so files from different source
    /// folders land side by side. Copies left unchanged from earlier runs are skipped.
    /// </summary>
    private static string StageModelFiles(string cacheRoot, string sourceModelDirectory, string[] sourceFiles)
    {
        string modelDirectory = Path.Combine(cacheRoot, "ModelCache", BuildModelCacheKey(sourceModelDirectory, sourceFiles));
        Directory.CreateDirectory(modelDirectory);

        for (int i = 0; i < sourceFiles.Length; i++)
        {
            string sourceFile = sourceFiles[i];
            string targetFile = Path.Combine(modelDirectory, Path.GetFileName(sourceFile));
            CopyIfChanged(sourceFile, targetFile);
        }

        return modelDirectory;
    }

    /// <summary>
    /// Takes the first candidate that is non-empty, ASCII-only and passes the write probe; a temp
    /// path under a non-ASCII user name, for instance, is skipped. Throws IOException when no
    /// candidate qualifies.
    /// </summary>
    private static string ResolveAsciiWritableCacheRoot(string sourceModelDirectory)
    {
        foreach (string candidate in EnumerateCacheRootCandidates(sourceModelDirectory))
        {
            if (string.IsNullOrEmpty(candidate) || ContainsNonAscii(candidate))
            {
                continue;
            }

            if (TryEnsureWritableDirectory(candidate))
            {
                return candidate;
            }
        }

        throw new IOException("找不到可写的 ASCII 缓存目录，sherpa-onnx 无法绕过当前中文路径。");
    }

    /// <summary>
    /// Yields lazily in priority order: the folder named by the CacheEnvironmentVariable variable,
    /// shared application data, shared documents, the drive root of the model directory, then the
    /// temp path. Later candidates are not computed once an earlier one is accepted.
    /// </summary>
    private static IEnumerable<string> EnumerateCacheRootCandidates(string sourceModelDirectory)
    {
        string configuredCacheDirectory = Environment.GetEnvironmentVariable(CacheEnvironmentVariable);
        if (!string.IsNullOrWhiteSpace(configuredCacheDirectory))
        {
            yield return Path.Combine(configuredCacheDirectory, "WakeWord");
        }

        string programDataDirectory = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        if (!string.IsNullOrEmpty(programDataDirectory))
        {
            yield return Path.Combine(programDataDirectory, "ObviTro", "SherpaOnnx", "WakeWord");
        }

        string publicDirectory = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments);
        if (!string.IsNullOrEmpty(publicDirectory))
        {
            yield return Path.Combine(publicDirectory, "ObviTro", "SherpaOnnx", "WakeWord");
        }

        string root = Path.GetPathRoot(sourceModelDirectory);
        if (!string.IsNullOrEmpty(root))
        {
            yield return Path.Combine(root, "ObviTro_SherpaOnnxCache", "WakeWord");
        }

        string tempDirectory = Path.GetTempPath();
        if (!string.IsNullOrEmpty(tempDirectory))
        {
            yield return Path.Combine(tempDirectory, "ObviTro", "SherpaOnnx", "WakeWord");
        }
    }

    /// <summary>
    /// Any exception, such as access denied, yields false, though a directory created before the
    /// failure stays behind.
    /// </summary>
    private static bool TryEnsureWritableDirectory(string directory)
    {
        try
        {
            Directory.CreateDirectory(directory);
            string probeFile = Path.Combine(directory, ".write_test_" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(probeFile, "ok", Encoding.ASCII);
            File.Delete(probeFile);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Directory.GetFiles promises no order, so with several matches the fallback is whichever the
    /// file system lists first. The error message names the expected path, not the pattern.
    /// </summary>
    private static string ResolveRequiredModelFile(string modelDirectory, string fileName, string fallbackPattern, string label)
    {
        string file = ResolveModelFile(modelDirectory, fileName);
        if (File.Exists(file))
        {
            return Path.GetFullPath(file);
        }

        string[] files = Directory.GetFiles(modelDirectory, fallbackPattern, SearchOption.TopDirectoryOnly);
        if (files.Length > 0)
        {
            return Path.GetFullPath(files[0]);
        }

        throw new FileNotFoundException(label + "不存在: " + file);
    }

    private static string ResolveModelFile(string modelDirectory, string fileName)
    {
        if (Path.IsPathRooted(fileName))
        {
            return fileName;
        }

        return Path.Combine(modelDirectory, fileName);
    }

    /// <summary>
    /// This and RequireFile report a null or empty path as "&lt;empty&gt;" and return existing
    /// paths in full form, so later hashes and comparisons see absolute paths.
    /// </summary>
    private static string RequireDirectory(string path, string label)
    {
        if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
        {
            throw new DirectoryNotFoundException(label + "不存在: " + (string.IsNullOrEmpty(path) ? "<empty>" : path));
        }

        return Path.GetFullPath(path);
    }

    private static string RequireFile(string path, string label)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            throw new FileNotFoundException(label + "不存在: " + (string.IsNullOrEmpty(path) ? "<empty>" : path));
        }

        return Path.GetFullPath(path);
    }

    /// <summary>
    /// A target with the same length and UTC write time counts as current and is skipped. Otherwise
    /// the copy overwrites it and gets the source's write time, which is what lets the next call
    /// match and skip.
    /// </summary>
    private static void CopyIfChanged(string sourceFile, string targetFile)
    {
        FileInfo source = new FileInfo(sourceFile);
        FileInfo target = new FileInfo(targetFile);
        if (target.Exists && target.Length == source.Length && target.LastWriteTimeUtc == source.LastWriteTimeUtc)
        {
            return;
        }

        string targetDirectory = Path.GetDirectoryName(targetFile);
        Directory.CreateDirectory(targetDirectory);
        File.Copy(sourceFile, targetFile, true);
        File.SetLastWriteTimeUtc(targetFile, source.LastWriteTimeUtc);
    }

    /// <summary>
    /// Hashes the full folder path plus each file's full path, length and write-time ticks. Any
    /// replaced or touched model file therefore yields a new folder, while old folders remain. The
    /// first 12 hash bytes give a 24-character name.
    /// </summary>
    private static string BuildModelCacheKey(string sourceModelDirectory, string[] sourceFiles)
    {
        using (SHA256 sha256 = SHA256.Create())
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(Path.GetFullPath(sourceModelDirectory)).AppendLine();
            for (int i = 0; i < sourceFiles.Length; i++)
            {
                FileInfo file = new FileInfo(sourceFiles[i]);
                builder.Append(file.FullName).Append('|')
                    .Append(file.Length).Append('|')
                    .Append(file.LastWriteTimeUtc.Ticks).AppendLine();
            }

            return ToHex(sha256.ComputeHash(Encoding.UTF8.GetBytes(builder.ToString())), 12);
        }
    }

    private static string ToHex(byte[] bytes, int count)
    {
        StringBuilder builder = new StringBuilder(count * 2);
        for (int i = 0; i < count && i < bytes.Length; i++)
        {
            builder.Append(bytes[i].ToString("x2"));
        }

        return builder.ToString();
    }
}

/// <summary>
/// File name fields may be relative to SourceModelDirectory or rooted; KeywordsFilePath is used as
/// given and must already exist.
/// </summary>
internal sealed class AIWakeWordRuntimeAssetStagingRequest
{
    public string SourceModelDirectory;
    public string KeywordsFilePath;
    public string TokensFileName;
    public string EncoderFileName;
    public string DecoderFileName;
    public string JoinerFileName;
}

/// <summary>
/// ModelDirectory and KeywordsFilePath are the paths to pass to the engine, while the Source
/// properties keep the originals. CacheRoot and the session folder stay null for CreateOriginal.
/// </summary>
internal sealed class AIWakeWordRuntimeAssetStaging : IDisposable
{
    private string mKeywordSessionDirectory;

    public string SourceModelDirectory { get; private set; }
    public string SourceKeywordsFilePath { get; private set; }
    public string ModelDirectory { get; private set; }
    public string KeywordsFilePath { get; private set; }
    public string CacheRoot { get; private set; }
    public bool UsesStagedModelDirectory { get; private set; }
    public bool UsesStagedKeywordsFile { get; private set; }
    public bool IsStaged
    {
        get { return UsesStagedModelDirectory || UsesStagedKeywordsFile; }
    }

    public static AIWakeWordRuntimeAssetStaging CreateOriginal(string modelDirectory, string keywordsFilePath)
    {
        return new AIWakeWordRuntimeAssetStaging
        {
            SourceModelDirectory = modelDirectory,
            SourceKeywordsFilePath = keywordsFilePath,
            ModelDirectory = modelDirectory,
            KeywordsFilePath = keywordsFilePath,
        };
    }

    public static AIWakeWordRuntimeAssetStaging CreateStaged(
        string sourceModelDirectory,
        string sourceKeywordsFilePath,
        string modelDirectory,
        string keywordsFilePath,
        string cacheRoot,
        bool usesStagedModelDirectory,
        bool usesStagedKeywordsFile,
        string keywordSessionDirectory)
    {
        return new AIWakeWordRuntimeAssetStaging
        {
            SourceModelDirectory = sourceModelDirectory,
            SourceKeywordsFilePath = sourceKeywordsFilePath,
            ModelDirectory = modelDirectory,
            KeywordsFilePath = keywordsFilePath,
            CacheRoot = cacheRoot,
            UsesStagedModelDirectory = usesStagedModelDirectory,
            UsesStagedKeywordsFile = usesStagedKeywordsFile,
            mKeywordSessionDirectory = keywordSessionDirectory,
        };
    }

    /// <summary>
    /// Removes only the per-call keyword session folder and leaves the model cache for reuse;
    /// deletion failures are ignored.
    /// </summary>
    public void Dispose()
    {
        if (string.IsNullOrEmpty(mKeywordSessionDirectory) || !Directory.Exists(mKeywordSessionDirectory))
        {
            return;
        }

        try
        {
            Directory.Delete(mKeywordSessionDirectory, true);
        }
        catch
        {
        }
    }
}
