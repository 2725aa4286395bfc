/*
 * Finds a service folder by trying candidate subfolders of a base directory in the given order. It
 * accepts the first candidate where both the folder and its entry file exist. Every entry path
 * that was built, including the accepted one, is reported as one " | "-joined string for
 * diagnostics.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

/// <summary>
/// 解析本机服务目录时只认完整服务目录，即目录内存在约定好的服务入口，避免将上级目录误判为服务目录。
/// </summary>
public static class AILocalServiceDirectoryResolver
{
    /// <summary>
    /// 按候选相对路径顺序解析第一个包含服务入口的目录。
    /// </summary>
    /// <param name="baseDirectory">候选服务目录的父目录。</param>
    /// <param name="relativeDirectories">候选服务目录相对路径。</param>
    /// <param name="executableName">服务目录内必须存在的服务入口名。</param>
    /// <param name="serviceDirectory">解析出的完整服务目录。</param>
    /// <param name="attemptedPaths">所有已尝试的服务入口路径。</param>
    /// <returns>是否找到完整服务目录。</returns>
    public static bool TryResolve(string baseDirectory, IEnumerable<string> relativeDirectories, string executableName, out string serviceDirectory, out string attemptedPaths)
    {
        // Set before validation so the out value is empty on every failure path.
        serviceDirectory = string.Empty;
        var attempted = new List<string>();
        if (string.IsNullOrWhiteSpace(baseDirectory) ||
            string.IsNullOrWhiteSpace(executableName) ||
            relativeDirectories == null)
        {
            attemptedPaths = string.Empty;
            return false;
        }

        foreach (var relativeDirectory in relativeDirectories)
        {
            // Blank entries are skipped and are not recorded among the attempted paths.
            if (string.IsNullOrWhiteSpace(relativeDirectory)) continue;

            // Path.Combine drops baseDirectory when relativeDirectory is rooted, so an absolute
            // candidate is checked as given.
            var candidateDirectory = Path.Combine(baseDirectory, relativeDirectory);
            var candidateExecutablePath = Path.Combine(candidateDirectory, executableName);
            // Recorded before the existence check. With base "C:\srv", candidates "a" and "b", and
            // x.exe present only in "b", attemptedPaths becomes "C:\srv\a\x.exe | C:\srv\b\x.exe".
            attempted.Add(candidateExecutablePath);
            if (!Directory.Exists(candidateDirectory) || !File.Exists(candidateExecutablePath)) continue;

            serviceDirectory = candidateDirectory;
            attemptedPaths = JoinAttemptedPaths(attempted);
            return true;
        }

        attemptedPaths = JoinAttemptedPaths(attempted);
        return false;
    }

    /// <summary>
    /// 拼接本次解析已尝试的路径。
    /// </summary>
    private static string JoinAttemptedPaths(List<string> attempted)
    {
        if (attempted == null || attempted.Count == 0) return string.Empty;

        var builder = new StringBuilder();
        for (var index = 0; index < attempted.Count; index++)
        {
            // The separator goes only between entries, so a single path yields no " | ".
            if (index > 0) builder.Append(" | ");
            builder.Append(attempted[index]);
        }

        return builder.ToString();
    }
}
