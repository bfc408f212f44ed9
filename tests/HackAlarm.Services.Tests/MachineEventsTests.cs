using System.Threading;

using HackAlarm.Services;
using Xunit;

namespace HackAlarm.Services.Tests
{
    public class MachineEventsTests
    {
        [Fact]
        public void IdleTimeCountsFromTheLastInput()
        {
            TestEnvironment.Run("xdotool", "mousemove 10 20 mousemove 30 40");
            Assert.InRange(IdleTimeFinder.GetIdleTimeInSeconds(), 0u, 1u);

            Thread.Sleep(3000);

            Assert.InRange(IdleTimeFinder.GetIdleTimeInSeconds(), 2u, 5u);
        }

        [Fact]
        public void RaisesIdleActiveAndScreenSaverEvents()
        {
            // Its timer ticks every 10 seconds: input comes 7 seconds after a tick, so the next tick
            // sees it 3 seconds old, less than InactiveSeconds, and the one after that 13 seconds old.
            MachineEvents events = MachineEvents.Instance;
            AutoResetEvent idleStateChanged = new AutoResetEvent(false);
            AutoResetEvent screenSaverOn = new AutoResetEvent(false);
            AutoResetEvent screenSaverOff = new AutoResetEvent(false);
            events.InactiveSeconds = 5;
            events.UserIdleStateChanged += (s, e) => idleStateChanged.Set();
            events.ScreenSaverActivated += (s, e) => screenSaverOn.Set();
            events.ScreenSaverDeactivated += (s, e) => screenSaverOff.Set();

            Assert.True(idleStateChanged.WaitOne(15000));
            Assert.False(events.IsUserActive);

            // mouse hook, then the screen saver comes on
            Thread.Sleep(7000);
            TestEnvironment.Run("xdotool", "mousemove 50 60 mousemove 70 80");
            TestEnvironment.Run("xset", "s activate");
            Assert.True(idleStateChanged.WaitOne(15000));
            Assert.True(events.IsUserActive);
            Assert.True(screenSaverOn.WaitOne(1000));
            Assert.True(events.IsScreenSaverActive);

            Assert.True(idleStateChanged.WaitOne(15000));
            Assert.False(events.IsUserActive);

            // keyboard hook, then the screen saver goes off
            Thread.Sleep(7000);
            TestEnvironment.Run("xdotool", "key shift");
            TestEnvironment.Run("xset", "s reset");
            Assert.True(idleStateChanged.WaitOne(15000));
            Assert.True(events.IsUserActive);
            Assert.True(screenSaverOff.WaitOne(1000));
            Assert.False(events.IsScreenSaverActive);
        }
    }
}
