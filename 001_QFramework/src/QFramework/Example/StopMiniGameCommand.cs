/*
 * Command that asks MiniGameSystem to stop the game with the given id and passes the resulting
 * user-facing message to an optional callback. The system returns text for every outcome,
 * including an unknown id.
 */
using System;
using QFramework;

namespace QFramework.Example
{
    public sealed class StopMiniGameCommand : AbstractCommand
    {
        private readonly string mGameId;
        private readonly Action<string> mCompleted;

        public StopMiniGameCommand(string gameId, Action<string> completed)
        {
            mGameId = gameId;
            mCompleted = completed;
        }

        protected override void OnExecute()
        {
            var message = this.GetSystem<MiniGameSystem>().Stop(mGameId);
            mCompleted?.Invoke(message);
        }
    }
}
