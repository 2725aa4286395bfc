using QFramework.Example;
using Xunit;

namespace Tests.Account
{
    public class CaptchaCooldownTests
    {
        [Fact]
        public void ResendWaitsUntilTheCooldownEnds()
        {
            float now = 100f;
            var cooldown = new AuthCaptchaCooldown(() => now);
            Assert.False(cooldown.IsCoolingDown);

            cooldown.Start();
            // One second short of the full duration still counts as cooling down; at exactly the
            // duration it ends, so the end is exclusive.
            now += AuthCaptchaCooldown.DefaultDurationSeconds - 1f;
            Assert.True(cooldown.IsCoolingDown);

            now += 1f;
            Assert.False(cooldown.IsCoolingDown);
        }
    }
}
