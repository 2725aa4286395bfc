/*
 * Copies every Unity log message, with a timestamp, the log type and the stack trace, into a text
 * file when enabled by a command-line argument or a flag file. Initialize runs automatically
 * before the splash screen and decides once whether to enable. It then opens the first candidate
 * path that works, writes a header and subscribes to the threaded log callback and the quitting
 * event. FileLock guards all writer state, because logMessageReceivedThreaded can fire on any
 * thread. Shutdown and the play-mode reset unsubscribe and close the writer.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Text;
using UnityEngine;

namespace Miss
{
    public static class RuntimeLogFileWriter
    {
        private const string LogFileName = "runtime-log.txt";
        private const string EnableFlagFileName = "runtime-log.enabled";
        private const string EnableCommandLineArgument = "--runtime-log";
        private const string DisableCommandLineArgument = "--no-runtime-log";
        /// <summary>
        /// Serializes access to the writer and the static flags across the main thread and logging
        /// threads.
        /// </summary>
        private static readonly object FileLock = new object();

        private static StreamWriter sWriter;
        private static string sLogFilePath;
        private static string sEnableReason;
        private static bool sInitialized;
        private static bool sShuttingDown;

        public static string LogFilePath => sLogFilePath;

        /// <summary>
        /// Resets everything on entering play mode so the next Initialize starts fresh even when
        /// the editor keeps static state between sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetForEnterPlayMode()
        {
            lock (FileLock)
            {
                Application.logMessageReceivedThreaded -= HandleLog;
                Application.quitting -= Shutdown;
                CloseWriterNoLock();
                sLogFilePath = null;
                sEnableReason = null;
                sInitialized = false;
                sShuttingDown = false;
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSplashScreen)]
        private static void Initialize()
        {
            lock (FileLock)
            {
                if (sInitialized) return;
                sInitialized = true;
                sShuttingDown = false;

                // When logging is disabled nothing is opened, but sInitialized stays true, so
                // later calls also do nothing.
                if (!ShouldEnable()) return;

                StringBuilder initializationErrors = new StringBuilder();
                foreach (string candidatePath in GetCandidateLogPaths())
                {
                    // Tries the project-root path first, then persistent data. Failures are
                    // collected and written into the header of whichever file does open.
                    if (TryOpenWriter(candidatePath, initializationErrors)) break;
                }

                // If every path failed, no callbacks are registered and the collected errors are
                // dropped.
                if (sWriter == null) return;
                WriteHeaderNoLock(initializationErrors);
                Application.logMessageReceivedThreaded -= HandleLog;
                Application.logMessageReceivedThreaded += HandleLog;
                Application.quitting -= Shutdown;
                Application.quitting += Shutdown;
            }
        }

        public static void InitializeAfterHotUpdateLoad()
        {
            Initialize();
        }

        private static IEnumerable<string> GetCandidateLogPaths()
        {
            string dataPath = Application.dataPath;
            if (!string.IsNullOrEmpty(dataPath))
            {
                DirectoryInfo projectDir = Directory.GetParent(dataPath);
                if (projectDir != null)
                {
                    yield return Path.Combine(projectDir.FullName, LogFileName);
                }
            }

            yield return Path.Combine(Application.persistentDataPath, LogFileName);
        }

        private static bool ShouldEnable()
        {
            string[] commandLineArgs = Environment.GetCommandLineArgs();
            for (int i = 0; i < commandLineArgs.Length; i++)
            {
                if (string.Equals(commandLineArgs[i], DisableCommandLineArgument,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            for (int i = 0; i < commandLineArgs.Length; i++)
            {
                if (string.Equals(commandLineArgs[i], EnableCommandLineArgument,
                        StringComparison.OrdinalIgnoreCase))
                {
                    // Records what enabled logging, for the header: either the argument text or
                    // the flag file's path.
                    sEnableReason = EnableCommandLineArgument;
                    return true;
                }
            }

            foreach (string candidatePath in GetCandidateEnableFlagPaths())
            {
                if (!File.Exists(candidatePath)) continue;
                sEnableReason = candidatePath;
                return true;
            }

            return false;
        }

        private static IEnumerable<string> GetCandidateEnableFlagPaths()
        {
            string dataPath = Application.dataPath;
            if (!string.IsNullOrEmpty(dataPath))
            {
                DirectoryInfo projectDir = Directory.GetParent(dataPath);
                if (projectDir != null)
                {
                    yield return Path.Combine(projectDir.FullName, EnableFlagFileName);
                }
            }

            yield return Path.Combine(Application.persistentDataPath, EnableFlagFileName);
        }

        private static bool TryOpenWriter(string filePath, StringBuilder initializationErrors)
        {
            if (string.IsNullOrEmpty(filePath)) return false;

            try
            {
                string directory = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

                // FileMode.Create truncates any earlier log, so each run starts a new file.
                // FileShare.ReadWrite lets other processes open the file while it is being
                // written.
                FileStream stream = new FileStream(
                    filePath,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.ReadWrite);
                // AutoFlush flushes after each write, so entries are not held in the writer's
                // buffer if the process ends without Shutdown.
                sWriter = new StreamWriter(stream, Encoding.UTF8)
                {
                    AutoFlush = true
                };
                sLogFilePath = filePath;
                return true;
            }
            catch (Exception exception)
            {
                initializationErrors.Append("Failed to open log file: ").Append(filePath)
                    .Append(" | ").AppendLine(exception.Message);
                return false;
            }
        }

        private static void WriteHeaderNoLock(StringBuilder initializationErrors)
        {
            sWriter.WriteLine("==== Runtime Log Started ====");
            sWriter.WriteLine("Time: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            sWriter.WriteLine("Version: " + Application.version);
            sWriter.WriteLine("Unity: " + Application.unityVersion);
            sWriter.WriteLine("DataPath: " + Application.dataPath);
            sWriter.WriteLine("PersistentDataPath: " + Application.persistentDataPath);
            sWriter.WriteLine("LogFilePath: " + sLogFilePath);
            sWriter.WriteLine("EnabledBy: " + sEnableReason);
            sWriter.WriteLine("BusinessInfoLogs: stripped at build time");
            sWriter.WriteLine("BusinessWarningLogs: stripped at build time");
            if (initializationErrors.Length > 0)
            {
                sWriter.WriteLine();
                sWriter.Write(initializationErrors.ToString());
            }
            sWriter.WriteLine();
        }

        private static void HandleLog(string logString, string stackTrace, LogType logType)
        {
            // Checked before taking the lock so that messages arriving after shutdown return at
            // once.
            if (sShuttingDown) return;

            lock (FileLock)
            {
                // Rechecked inside the lock because the writer may have been closed after this
                // callback was registered.
                if (sWriter == null) return;

                try
                {
                    // Each entry is "[timestamp][LogType]" on one line, then the message, then the
                    // stack trace if there is one, then a blank line.
                    sWriter.Write("[");
                    sWriter.Write(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                    sWriter.Write("][");
                    sWriter.Write(logType);
                    sWriter.WriteLine("]");
                    sWriter.WriteLine(logString);
                    if (!string.IsNullOrEmpty(stackTrace)) sWriter.WriteLine(stackTrace);
                    sWriter.WriteLine();
                }
                catch
                {
                    // A failed write closes the writer. Every later message is then dropped by the
                    // null check, while the callbacks stay registered.
                    CloseWriterNoLock();
                }
            }
        }

        private static void Shutdown()
        {
            lock (FileLock)
            {
                // Set under the lock, so a callback already waiting on the lock finds the writer
                // null once this block finishes.
                sShuttingDown = true;
                Application.logMessageReceivedThreaded -= HandleLog;
                Application.quitting -= Shutdown;
                CloseWriterNoLock();
            }
        }

        /// <summary>
        /// Callers must already hold FileLock. The field is cleared even if Flush or Dispose
        /// throws, so a broken writer is never reused.
        /// </summary>
        private static void CloseWriterNoLock()
        {
            if (sWriter == null) return;

            try
            {
                sWriter.Flush();
                sWriter.Dispose();
            }
            catch
            {
                // Ignore shutdown-time file handle issues.
            }
            finally
            {
                sWriter = null;
            }
        }
    }
}
