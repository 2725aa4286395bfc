// Test helper: starts the program as the host does, in a data folder of its own, and tears it down.
using System;
using System.IO;
using QFramework;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public sealed class ProgramRun : IDisposable
    {
        public readonly string Folder;
        readonly bool mKeepFolder;

        ProgramRun(string folder, bool keepFolder)
        {
            Folder = folder;
            mKeepFolder = keepFolder;
        }

        public static string RepoAssets
        {
            get
            {
                for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
                {
                    var assets = Path.Combine(dir.FullName, "001_QFramework", "Assets");
                    if (Directory.Exists(assets)) return assets;
                }
                throw new DirectoryNotFoundException("001_QFramework/Assets");
            }
        }

        /// <summary>A fresh folder with a copy of the program's data files; <paramref name="edit"/> may change them first.</summary>
        public static string NewFolder(Action<string> edit = null)
        {
            var folder = Path.Combine(Path.GetTempPath(), "obvi-test-" + Guid.NewGuid().ToString("N"));
            foreach (var file in Directory.GetFiles(RepoAssets, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(folder, "Assets", Path.GetRelativePath(RepoAssets, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            edit?.Invoke(Path.Combine(folder, "Assets"));
            return folder;
        }

        /// <summary>Starts the program in the folder (a new one when null); a given folder is kept after Dispose, for a restart.</summary>
        public static ProgramRun Start(string folder = null)
        {
            bool keep = folder != null;
            folder ??= NewFolder();
            EngineLoop.AssetsRoot = Path.Combine(folder, "Assets");
            EngineLoop.ConfigureFolders(Path.Combine(folder, "persistent"));
            EngineLoop.Install();
            Program.Start(typeof(QFramework.Example.GameEntry).Assembly);
            return new ProgramRun(folder, keep);
        }

        public static IArchitecture App => GameApp.Interface;

        /// <summary>Runs frames until the condition holds; false when the time ran out first.</summary>
        public bool RunUntil(Func<bool> condition, double seconds = 10) => condition() || EngineLoop.RunFor(seconds, condition);

        public void Dispose()
        {
            Application.Quit();
            EngineLoop.Reset();
            GameApp.Interface.Deinit();
            if (!mKeepFolder) try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
