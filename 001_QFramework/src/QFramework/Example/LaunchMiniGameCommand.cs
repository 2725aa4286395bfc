/*
 * Command that asks MiniGameSystem to launch the game with the given id and passes the returned
 * user-facing message to an optional callback during execution.
 */
using System;
using QFramework;

namespace QFramework.Example
{
    public sealed class LaunchMiniGameCommand : AbstractCommand
    {
        private readonly string mGameId;
        private readonly Action<string> mCompleted;

        public LaunchMiniGameCommand(string gameId, Action<string> completed)
        {
            mGameId = gameId;
            mCompleted = completed;
        }

        protected override void OnExecute()
        {
            var message = this.GetSystem<MiniGameSystem>().Launch(mGameId);
            mCompleted?.Invoke(message);
        }
    }
}
