// Helpers of the travel tests: a signed-in run whose chat socket and travel state are up, and calls of the
// systems' callback methods run until they answer.
using System;
using QFramework;
using Xunit;

namespace Tests.Travel
{
    static class TravelRun
    {
        public const string Phone = "13800000016";

        public static ProgramRun SignedIn()
        {
            var run = ProgramRun.Start();
            run.SignInByPhone(Phone);
            Assert.True(run.RunUntil(() => ProgramRun.App.GetSystem<AIChatSystem>().IsTextChatConnected
                && ProgramRun.App.GetSystem<TravelPetLocationSystem>().IsTraveling), run.Log);
            // The server's side of the chat socket too, before a test makes it push.
            Assert.True(run.RunUntil(() => (int)run.Server("GET", "/__test/sockets?account=" + Phone)["data"]["count"] > 0), run.Log);
            return run;
        }

        public static void Advance(this ProgramRun run, int days) => run.Server("POST", $"/__test/travel/advance?account={Phone}&days={days}");

        /// <summary>Runs a call that answers through success / error callbacks; asserts it succeeded.</summary>
        public static T Call<T>(this ProgramRun run, Action<Action<T>, Action<string>> call) where T : class
        {
            var (result, error) = Answer(run, call);
            Assert.True(result != null, error + "\n" + run.Log);
            return result;
        }

        /// <summary>Runs such a call and returns its error; asserts it failed.</summary>
        public static string Failure<T>(this ProgramRun run, Action<Action<T>, Action<string>> call) where T : class
        {
            var (result, error) = Answer(run, call);
            Assert.True(result == null && error != null, "no failure\n" + run.Log);
            return error;
        }

        static (T, string) Answer<T>(ProgramRun run, Action<Action<T>, Action<string>> call) where T : class
        {
            T result = null;
            string error = null;
            call(r => result = r, e => error = e ?? string.Empty);
            run.RunUntil(() => result != null || error != null);
            return (result, error);
        }
    }
}
