/*
 * Holds the model directory and keywords file path handed on to the wake-word setup. When built
 * with a runtime directory, it deletes that directory and its contents on Dispose, so a decrypted
 * keywords copy lasts only as long as this object.
 */
using System;
using System.IO;

public sealed class AIWakeWordPreparedAssets : IDisposable
{
    public string ModelDirectory { get; private set; }
    public string KeywordsFilePath { get; private set; }

    private string RuntimeDirectory { get; set; }

    public static AIWakeWordPreparedAssets CreatePlain(string modelDirectory, string keywordsFilePath)
    {
        return new AIWakeWordPreparedAssets
        {
            ModelDirectory = modelDirectory,
            KeywordsFilePath = keywordsFilePath,
        };
    }

    public static AIWakeWordPreparedAssets CreateProtected(string modelDirectory, string keywordsFilePath, string runtimeDirectory)
    {
        return new AIWakeWordPreparedAssets
        {
            ModelDirectory = modelDirectory,
            KeywordsFilePath = keywordsFilePath,
            RuntimeDirectory = runtimeDirectory,
        };
    }

    /// <summary>
    /// Assets from CreatePlain have no RuntimeDirectory, so disposing them touches no file. A
    /// delete failure is swallowed and leaves the directory on disk.
    /// </summary>
    public void Dispose()
    {
        if (string.IsNullOrEmpty(RuntimeDirectory) || !Directory.Exists(RuntimeDirectory))
        {
            return;
        }

        try
        {
            Directory.Delete(RuntimeDirectory, true);
        }
        catch (Exception)
        {
        }
    }
}
