// Stand-in for the farm mini-game (ObviTroFarm.exe) that FarmGameLauncher starts. It reads what the launcher puts in
// its environment: OBVITRO_FARM_ACCESS_TOKEN, _DEVICE_ID, _CHANNEL, _BASE_URL, _WS_URL, _BACKEND_MODE and
// _LAUNCH_TICKET. On Windows it first waits (up to 10 s) for the launch permit, the event
// Local\ObviTro.Farm.Launch.<ticket> the launcher signals after the start; named events exist only there. Then it
// prints one line with its settings (never the token) and runs until it is ended. Missing settings: exit code 2;
// no permit: exit code 3.
using System;
using System.Threading;

static class ObviTroFarm
{
    static int Main()
    {
        string Env(string name) => Environment.GetEnvironmentVariable("OBVITRO_FARM_" + name) ?? string.Empty;
        foreach (var name in new[] { "ACCESS_TOKEN", "DEVICE_ID", "BASE_URL", "LAUNCH_TICKET" })
        {
            if (Env(name).Length == 0)
            {
                Console.Error.WriteLine("[ERROR] OBVITRO_FARM_" + name + " is not set");
                return 2;
            }
        }
        if (OperatingSystem.IsWindows())
        {
            try
            {
                using var permit = EventWaitHandle.OpenExisting(@"Local\ObviTro.Farm.Launch." + Env("LAUNCH_TICKET"));
                if (!permit.WaitOne(TimeSpan.FromSeconds(10))) return 3;
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                return 3;
            }
        }
        Console.WriteLine("farm started base=" + Env("BASE_URL") + " ws=" + Env("WS_URL") + " channel=" + Env("CHANNEL") +
                          " mode=" + Env("BACKEND_MODE") + " device=" + Env("DEVICE_ID"));
        Console.Out.Flush();
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}
