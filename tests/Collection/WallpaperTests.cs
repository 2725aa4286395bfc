using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using QFramework;
using QFramework.Example;
using Xunit;

namespace Tests.Collection
{
    public class WallpaperTests
    {
        static WallpaperLibraryModel Library => ProgramRun.App.GetModel<WallpaperLibraryModel>();

        static void SignInWithLibrary(ProgramRun run, string phone)
        {
            run.SignInByPhone(phone);
            Assert.True(run.RunUntil(() => Library.HasOverviewData), run.Log);
        }

        // The travel page's wallpaper list, opened by its button, with an item for each wallpaper.
        static UIPanelWallpaper OpenList(ProgramRun run)
        {
            ProgramRun.Click(run.Tab(UIMainNewPanelType.Travel).TravelPanel.TravelFirstPanel.BtnWallpaper);
            var list = UIKit.GetPanel<UIPanelWallpaper>();
            Assert.True(run.RunUntil(() => list.WallpaperLoopView.content.GetComponentsInChildren<UIPanelWallpaper_ItemWallpaper>().Length == Library.Wallpapers.Count), run.Log);
            return list;
        }

        static UIPanelWallpaper_ItemWallpaper Item(UIPanelWallpaper list, int index)
            => list.WallpaperLoopView.content.GetComponentsInChildren<UIPanelWallpaper_ItemWallpaper>().Single(item => item.Field<int>("mItemIndex") == index);

        // The item's download button, then its select button once the file is here.
        static void DownloadAndSelect(ProgramRun run, UIPanelWallpaper list, int index)
        {
            ProgramRun.Click(Item(list, index).BtnDownload);
            Assert.True(run.RunUntil(() => ProgramRun.App.GetSystem<WallpaperDownloadSystem>().IsDownloaded(Library.Wallpapers[index], out _), 15), run.Log);
            ProgramRun.Click(Item(list, index).BtnWallpaper);
            Assert.Equal(Library.Wallpapers[index].WallpaperId, Library.SelectedWallpaperId.Value);
        }

        [Fact]
        public void LibraryLoadsAfterLoginAndRestoresTheSavedWallpaper()
        {
            string folder = ProgramRun.NewFolder();
            using (var run = ProgramRun.Start(folder))
            {
                SignInWithLibrary(run, "13800138100");
                // Unlocked first, no wallpaper on this device yet.
                Assert.Equal(new[] { true, true, false, false }, Library.Wallpapers.Select(w => w.IsUnlocked));
                Assert.Equal(string.Empty, Library.CurrentWallpaperId.Value);
                DownloadAndSelect(run, OpenList(run), 1);
                Assert.Equal("wp_starry_roof", Library.SelectedWallpaperId.Value);
                // What a successful apply saves (the player process runs only on Windows).
                ProgramRun.App.GetModel<WallpaperRuntimeModel>().SetCurrentWallpaper("wp_starry_roof");
            }
            using (var run = ProgramRun.Start(folder))
            {
                var started = new List<string>();
                ProgramRun.App.RegisterEvent<WallpaperApplyStartedEvent>(e => started.Add(e.WallpaperId));
                SignInWithLibrary(run, "13800138100");
                // The server names none, so the saved one is current, and the login reapplies it.
                Assert.Equal("wp_starry_roof", Library.CurrentWallpaperId.Value);
                Assert.Equal(new[] { "wp_starry_roof" }, started);
            }
        }

        [Fact]
        public void DownloadMovesAWallpaperFromNotDownloadedToDownloaded()
        {
            using var run = ProgramRun.Start();
            SignInWithLibrary(run, "13800138101");
            var downloads = ProgramRun.App.GetSystem<WallpaperDownloadSystem>();
            var wallpaper = Library.Wallpapers[1];
            var states = new List<WallpaperDownloadStatus>();
            ProgramRun.App.RegisterEvent<WallpaperDownloadStateChangedEvent>(e => states.Add(e.Status));
            Assert.Equal(WallpaperDownloadStatus.None, downloads.GetDownloadStatus(wallpaper));

            ProgramRun.Click(Item(OpenList(run), 1).BtnDownload);
            string path = null, error = null;
            Assert.True(run.RunUntil(() => downloads.IsDownloaded(wallpaper, out path), 15), run.Log);

            Assert.Equal(WallpaperDownloadStatus.Downloaded, downloads.GetDownloadStatus(wallpaper));
            Assert.Equal(new[] { WallpaperDownloadStatus.Queued, WallpaperDownloadStatus.Downloading }, states.Distinct().Take(2));
            Assert.Equal(WallpaperDownloadStatus.Downloaded, states.Last());
            // The cached file holds the bytes the server serves.
            Assert.Equal(wallpaper.MediaAsset.checksum, Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant());

            // A locked wallpaper (whose button sends nothing) is refused and stays not downloaded.
            var locked = Library.Wallpapers.Last();
            downloads.EnqueueDownload(locked, _ => { }, e => error = e);
            Assert.Contains("未解锁", error);
            Assert.Equal(WallpaperDownloadStatus.None, downloads.GetDownloadStatus(locked));
        }

        [Fact]
        public void ApplyCloseMuteAndVolumeRunTheirCommandsAndSaveTheRuntimeState()
        {
            using var run = ProgramRun.Start();
            SignInWithLibrary(run, "13800138102");
            var apply = ProgramRun.App.GetSystem<WallpaperApplySystem>();
            var runtime = ProgramRun.App.GetModel<WallpaperRuntimeModel>();
            var storage = ProgramRun.App.GetUtility<ISettingStorage>();

            // The list's apply button hands the selected, downloaded file to WindowWallpaperService, which looks for the
            // player (ObviTroServices/wallpaper-app/WallpaperApp*.exe, Windows only): none here, so it fails and saves nothing.
            var list = OpenList(run);
            DownloadAndSelect(run, list, 0);
            string error = null;
            ProgramRun.App.RegisterEvent<WallpaperApplyFailedEvent>(e => error = e.ErrorMessage);
            ProgramRun.Click(list.BtnSetWallpaper);
            Assert.True(run.RunUntil(() => error != null, 15), run.Log);
            Assert.Contains("WallpaperApp", error);
            Assert.True(ProgramRun.App.GetSystem<WallpaperDownloadSystem>().IsDownloaded(Library.Wallpapers[0], out _));
            Assert.False(runtime.IsApplying.Value);
            Assert.False(storage.HasKey("Setting_CurrentWallpaperId"));

            // Mute and volume are saved first, then sent to the player window through user32 (absent here).
            Assert.Throws<DllNotFoundException>(() => apply.SetVideoWallpaperMuted(true));
            Assert.Throws<DllNotFoundException>(() => apply.SetVideoWallpaperVolume(150));
            Assert.True(storage.Load("Setting_VideoWallpaperMuted", false));
            Assert.Equal(100, storage.Load("Setting_VideoWallpaperVolume", 0));

            // The same button on the current wallpaper closes it: the player process stops and the current one is forgotten.
            runtime.SetCurrentWallpaper("wp_morning_lake");
            Assert.True(run.RunUntil(() => !list.Field<ButtonClickGuard>("mApplyGuard").IsLocked, 2), run.Log);
            ProgramRun.Click(list.BtnSetWallpaper);
            Assert.True(run.RunUntil(() => runtime.CurrentWallpaperId.Value == string.Empty), run.Log);
            Assert.False(storage.HasKey("Setting_CurrentWallpaperId"));
        }
    }
}
