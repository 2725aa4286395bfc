using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using QFramework;
using UnityEngine;
using Xunit;

namespace Tests.Mail
{
    public class RemoteMediaTests
    {
        [Fact]
        public void ImagesAndAudioAreCachedOnDiskWithTheIndexReusedAndAFailedDownloadReported()
        {
            using var run = ProgramRun.Start();
            run.SignInByPhone("13800000097");
            var images = ProgramRun.App.GetSystem<RemoteImageSystem>();
            var picture = new RemoteImageAsset { asset_id = "mail_picture", variant = "default", version = 1, url = run.ServerUrl + "/media/img/mail_picture.png" };
            RemoteImageResult first = null, missing = null, again = null;
            images.LoadSpriteAsync(picture, r => first = r);
            // Two loads run at once, one of them for a file the server does not have.
            images.LoadSpriteAsync(new RemoteImageAsset { asset_id = "gone", version = 1, url = run.ServerUrl + "/media/gone.png" }, r => missing = r);
            Assert.True(run.RunUntil(() => first != null && missing != null), run.Log);
            Assert.True(first.Success && first.Sprite != null, first.ErrorMessage);
            // The cache index on disk records the downloaded image's key.
            Assert.Contains(first.CacheKey, File.ReadAllText(Path.Combine(Application.persistentDataPath, "RemoteImageCache", "index.json")));
            images.LoadFileAsync(picture, r => again = r);
            // again is read without RunUntil, so a cached file must come back synchronously, at
            // the same local path.
            Assert.Equal(first.LocalFilePath, again?.LocalFilePath);
            // A 404 is reported as HttpError, with the status line as its message.
            Assert.Equal((RemoteImageError.HttpError, "HTTP/1.1 404 Not Found"), (missing.Error, missing.ErrorMessage));

            var audio = ProgramRun.App.GetSystem<RemoteAudioSystem>();
            byte[] wav = Backend.Media.Wav("mail_song");
            RemoteAudioAsset Song(string id, string url) => new RemoteAudioAsset
            {
                ResourceId = id, Version = 1, Url = url, FileExt = ".wav", SizeBytes = wav.Length, Checksum = Convert.ToHexString(SHA256.HashData(wav))
            };
            var song = Song("mail_song", run.ServerUrl + "/media/audio/mail_song.wav");
            var events = new List<RemoteAudioDownloadStateChangedEvent>();
            ProgramRun.App.RegisterEvent<RemoteAudioDownloadStateChangedEvent>(e => events.Add(e));
            (int, int)? done = null;
            audio.PreloadInBackground(new[] { song, Song("gone", run.ServerUrl + "/media/gone.wav") }, (ok, failed) => done = (ok, failed));
            Assert.True(run.RunUntil(() => done != null), run.Log);
            // One file downloaded and one failed.
            Assert.Equal((1, 1), done);
            Assert.Equal("HTTP/1.1 404 Not Found", events.Last(e => e.ResourceId == "gone").ErrorMessage);
            Assert.Contains("mail_song", File.ReadAllText(Path.Combine(Application.persistentDataPath, "RemoteAudio", "index.json")));
            events.Clear();
            done = null;
            audio.PreloadInBackground(new[] { song }, (ok, failed) => done = (ok, failed));
            Assert.True(run.RunUntil(() => done != null), run.Log);
            // A song already cached raises only Downloaded, with no download steps.
            Assert.Equal(new[] { RemoteAudioDownloadStatus.Downloaded }, events.Where(e => e.ResourceId == "mail_song").Select(e => e.Status));
        }
    }
}
