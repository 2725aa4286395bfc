/*
 * Routes mini game requests by id. Only farm is backed by a launcher, and any other id gets the
 * localized unavailable message or false. A single FarmGameLauncher lives as long as the system,
 * so repeat launches see the same process state, and Shutdown disposes it.
 */
using QFramework;

namespace QFramework.Example
{
    public sealed class MiniGameSystem : AbstractSystem
    {
        private readonly FarmGameLauncher mFarmLauncher = new FarmGameLauncher();

        protected override void OnInit()
        {
        }

        /// <summary>
        /// The id check is ordinal and case-sensitive, so Farm is not recognized.
        /// </summary>
        public bool IsRunning(string gameId)
        {
            return gameId == "farm" && mFarmLauncher.IsRunning;
        }

        public string Stop(string gameId)
        {
            if (gameId != "farm")
            {
                return LanKit.GetLan("games.unavailable", "这个游戏暂未开放。");
            }

            return mFarmLauncher.TryStop();
        }

        public string Launch(string gameId)
        {
            if (gameId != "farm")
            {
                return LanKit.GetLan("games.unavailable", "这个游戏暂未开放。");
            }

            return mFarmLauncher.TryLaunch();
        }

        public void Shutdown()
        {
            mFarmLauncher.Dispose();
        }
    }
}
