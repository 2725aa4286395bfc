using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using UnityEngine;
using Debug = UnityEngine.Debug;

/// <summary>
/// Writes the exit stages, with the milliseconds since Begin, to the runtime log, so a slow or
/// hung exit shows the last stage it reached.
/// </summary>
public static class ProcessExitDiagnostic
{
    private static Stopwatch sClock;
    /// <summary>
    /// Miss.RuntimeLogFileWriter closes its file on Application.quitting. Its handler was added at
    /// startup, before ours, so once ours has run the writer is closed and later stages (the
    /// OnDestroy ones) are appended to its file directly.
    /// </summary>
    private static bool sLogWriterClosed;

    public static void Begin(string reason)
    {
        // A second Begin (an exit request, then OnApplicationQuit) keeps the first start time.
        if (sClock == null)
        {
            sClock = Stopwatch.StartNew();
            Application.quitting += OnApplicationQuitting;
        }
        Stage("begin:" + reason);
    }

    public static void Stage(string stage)
    {
        var line = "[ProcessExit] +" + (sClock?.ElapsedMilliseconds ?? 0) + "ms " + stage;
        Debug.Log(line);
        var path = Miss.RuntimeLogFileWriter.LogFilePath;
        if (!sLogWriterClosed || string.IsNullOrEmpty(path))
        {
            return;
        }

        try
        {
            // Same entry layout as the writer's. ReadWrite sharing matches the writer's own.
            using (var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
            {
                writer.WriteLine("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "][Log]");
                writer.WriteLine(line);
                writer.WriteLine();
            }
        }
        catch (Exception)
        {
            // The process is ending; a stage that cannot be written is dropped.
        }
    }

    private static void OnApplicationQuitting()
    {
        Application.quitting -= OnApplicationQuitting;
        sLogWriterClosed = true;
    }
}
