using QFramework;
using Xunit;

namespace Tests.Launch
{
    public class EventJoinTests
    {
        [Fact]
        public void LocalServiceStateReachesTheVoiceReadyListeners()
        {
            using var run = ProgramRun.Start();
            AILocalVoiceReadyState? heard = null;
            // No loop runs between the send and the assert, so the voice-ready event must be
            // raised synchronously.
            ProgramRun.App.RegisterEvent<AILocalVoiceReadyStateChangedEvent>(e => heard = e.State);
            ProgramRun.App.SendEvent(new AILocalMemoryServiceStateChangedEvent { State = AILocalMemoryServiceState.Ready });
            Assert.Equal(AILocalVoiceReadyState.Ready, heard);
        }
    }
}
