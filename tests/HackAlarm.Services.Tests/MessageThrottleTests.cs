using System.Threading;

using HackAlarm.Services;
using Xunit;

namespace HackAlarm.Services.Tests
{
    public class MessageThrottleTests
    {
        [Fact]
        public void OnePerDayAllowsOneMessageThenRefuses()
        {
            MessageThrottle throttle = new MessageThrottle(1, 24, MessageThrottle.TimeUnits.Hour);

            Assert.True(throttle.IsAllowMessage());
            Assert.False(throttle.IsAllowMessage());
        }

        [Fact]
        public void AllowsAgainAfterTheTimeUnitPasses()
        {
            MessageThrottle throttle = new MessageThrottle(2, 300, MessageThrottle.TimeUnits.Millisecond);

            Assert.True(throttle.IsAllowMessage());
            Assert.True(throttle.IsAllowMessage());
            Assert.False(throttle.IsAllowMessage());
            Thread.Sleep(400);
            Assert.True(throttle.IsAllowMessage());
        }
    }
}
