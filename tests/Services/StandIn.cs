// Helper of the services tests: puts a stand-in program (stubs/<Project>, built beside the tests) where the program
// starts it, under the file name the program uses, and tells whether a process has ended.
using System;
using System.Diagnostics;
using System.IO;

namespace Tests.Services
{
    static class StandIn
    {
        public static string Place(string project, string directory, string fileName)
        {
            Directory.CreateDirectory(directory);
            string bin = AppContext.BaseDirectory;
            foreach (var ext in new[] { ".dll", ".runtimeconfig.json", ".deps.json" })
                File.Copy(Path.Combine(bin, project + ext), Path.Combine(directory, project + ext), true);
            string target = Path.Combine(directory, fileName);
            File.Copy(Path.Combine(bin, OperatingSystem.IsWindows() ? project + ".exe" : project), target, true);
            return target;
        }

        public static bool Ended(int pid)
        {
            try
            {
                using var process = Process.GetProcessById(pid);
                return process.HasExited;
            }
            catch (ArgumentException) { return true; }
        }
    }
}
