using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using ObviTro.HotUpdate.Bootstrap;
using Xunit;

namespace Tests.Services
{
    public class WorkTests
    {
        // Work opens only on Windows (its helper is started through Win32 pipes); here Open says so. The helper
        // package is installed into the data folder only when every file its checksum list names matches.
        [Fact]
        public void WorkPackageIsInstalledOnlyWhenEveryChecksumMatches()
        {
            using var run = ProgramRun.Start(withServer: false);
            var source = Path.Combine(run.Folder, "ObviTroServices", "zhaozhao-desktop");
            Directory.CreateDirectory(source);
            File.WriteAllText(Path.Combine(source, "frontend-manifest.json"),
                "{\"component\":\"zhaozhao-desktop\",\"version\":\"1.0.0\",\"protocol_version\":2,\"executable\":\"zhaozhao-desktop.exe\",\"checksums\":\"checksums.json\"}");
            File.WriteAllText(Path.Combine(source, "zhaozhao-desktop.exe"), "helper 1.0.0");
            void Checksum(string content) => File.WriteAllText(Path.Combine(source, "checksums.json"), new JObject
            {
                ["files"] = new JArray(new JObject { ["path"] = "zhaozhao-desktop.exe", ["sha256"] = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content))) })
            }.ToString());
            var deployment = ProgramRun.App.GetSystem<ZhaozhaoDesktopDeploymentSystem>();
            ClawDeploymentResult Prepare()
            {
                var task = deployment.PrepareAsync(source);
                Assert.True(run.RunUntil(() => task.IsCompleted), run.Log);
                return task.Result;
            }

            Assert.False(ClawPackageDeployment.HasInstalledPackage());
            Checksum("helper 0.9.0");
            Assert.Equal("checksum_mismatch", Prepare().Error);
            Assert.False(ClawPackageDeployment.HasInstalledPackage());

            Checksum("helper 1.0.0");
            var installed = Prepare();
            Assert.Null(installed.Error);
            Assert.True(ClawPackageDeployment.HasInstalledPackage());
            Assert.Equal("helper 1.0.0", File.ReadAllText(Path.Combine(installed.PackageRoot, "zhaozhao-desktop.exe")));
            Assert.StartsWith(Path.Combine(run.Folder, "persistent"), installed.PackageRoot);
            Assert.Equal(installed.PackageRoot, Prepare().PackageRoot);

            if (!ClawPackageDeployment.WorkEnabled)
            {
                ZhaozhaoDesktopOpenResult result = null;
                ProgramRun.App.GetSystem<ZhaozhaoDesktopSystem>().Open(r => result = r);
                Assert.True(run.RunUntil(() => result != null));
                Assert.Equal(ZhaozhaoDesktopResultKind.TemporarilyUnavailable, result.Kind);
            }
            // A failure's technical reason is logged with an opaque Bearer token masked, scheme word kept.
            Assert.Equal("helper said Authorization: Bearer [REDACTED]",
                ZhaozhaoDesktopOpenResult.Fail(ZhaozhaoDesktopResultKind.LoginFailed, "helper said Authorization: Bearer opaque-token-1").TechnicalReason);
        }

        // WindowsManagedProcess (the helpers' and the farm's process owner) starts a real child, reads its output without
        // blocking and ends it; a start that fails leaves nothing behind.
        [Fact]
        public void ManagedProcessStartsReadsAndEndsAChild()
        {
            var folder = Path.Combine(Path.GetTempPath(), "obvi-process-" + Guid.NewGuid().ToString("N"));
            string exe = StandIn.Place("ObviTroFarm", folder, "ObviTroFarm.exe");
            try
            {
                var info = new ProcessStartInfo(exe) { UseShellExecute = false };
                foreach (var name in new[] { "ACCESS_TOKEN", "DEVICE_ID", "BASE_URL", "LAUNCH_TICKET" }) info.Environment["OBVITRO_FARM_" + name] = "x";
                using var child = new WindowsManagedProcess();
                child.Start(info, redirectOutput: true);
                Assert.True(child.IsRunning);
                var output = new StringBuilder();
                var buffer = new byte[256];
                Assert.True(SpinWait.SpinUntil(() =>
                {
                    int read = child.ReadOutput(buffer);
                    if (read > 0) output.Append(Encoding.UTF8.GetString(buffer, 0, read));
                    return output.ToString().Contains('\n');
                }, 10000), output.ToString());
                Assert.StartsWith("farm started base=x", output.ToString());
                Assert.True(child.Terminate());
                Assert.True(SpinWait.SpinUntil(() => child.IsEmpty && child.ReadOutput(buffer) == -1, 10000));

                using var missing = new WindowsManagedProcess();
                Assert.ThrowsAny<Exception>(() => missing.Start(new ProcessStartInfo(Path.Combine(folder, "none.exe")) { UseShellExecute = false }));
                Assert.Equal(0, missing.ProcessId);
            }
            finally { Directory.Delete(folder, true); }
        }
    }
}
