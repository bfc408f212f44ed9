/*
 * Watches whether the user is present, using keyboard and mouse input and the screen saver state,
 * and raises events when either changes. The single instance is built on first access to Instance.
 * It starts a dedicated thread that creates the input listeners and runs a message loop. It also
 * starts a 10-second timer whose ticks compare the last input time with InactiveSeconds and poll
 * the screen saver flag. Input handlers write lastActivityTime and timer ticks read it. Because no
 * SynchronizingObject is set, the events are raised on thread-pool threads. Session lock and
 * unlock are only logged.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using Microsoft.Win32;

using log4net;

namespace HackAlarm.Services
{
    public class MachineEvents
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Double-checked locking: the volatile field makes the unlocked null check see a fully
        /// built object, and syncRoot makes the constructor run at most once.
        /// </summary>
        private static volatile MachineEvents instance = null;
        private static object syncRoot = new Object();

        private const int WM_SYSCOMMAND = 0x0112;
        private const int SC_SCREENSAVE = 0xF140;
        private const int SPI_GETSCREENSAVERRUNNING = 0x0072;
        
        private System.Timers.Timer mTimer = null;
        private KeyboardInput keyboard = null;
        private MouseInput mouse = null;

        private Stopwatch activityStopWatch = Stopwatch.StartNew();
        private DateTime lastActivityTime = DateTime.Now;
        bool isUserActive = true;
        private volatile uint inactiveSeconds = 600;
        private Thread workerThread = null;

        public enum ScreenSaverState : int
        {
            Off = 0,
            On = 1
        }
        /// <summary>
        /// Both fields start as Off, the enum's zero value. A screen saver already off at start
        /// raises no event, while one already on raises ScreenSaverActivated on the first tick.
        /// </summary>
        ScreenSaverState screenSaverState;
        ScreenSaverState screenSaverPrevState;

        [DllImport("user32.dll", SetLastError = true)]
        static extern bool SystemParametersInfo(int action, int param, ref int retval, int updini);


        /// <summary>
        /// The input thread starts before the timer, and the first tick comes about 10 seconds
        /// later. The handler on the static SystemEvents.SessionSwitch event keeps this instance
        /// reachable for the life of the process.
        /// </summary>
        private MachineEvents()
        {
            workerThread = new Thread(this.KeyboardMouseThread);
            workerThread.Name = "InputMonitorThread";
            workerThread.Start();

            //Screen saver state timer
            mTimer = new System.Timers.Timer();
            mTimer.Interval = 10000d; //10secs
            mTimer.Elapsed += new System.Timers.ElapsedEventHandler(mTimer_Tick);
            mTimer.Enabled = true;

            SystemEvents.SessionSwitch += new SessionSwitchEventHandler(SystemEvents_SessionSwitch);

        }

        /// <summary>
        /// Body of InputMonitorThread. It starts the keyboard listener and then the mouse listener,
        /// and both update lastActivityTime. Application.Run starts a message loop on this thread
        /// and does not return until that loop exits, which keeps the thread alive.
        /// </summary>
        private void KeyboardMouseThread()
        {
            //Keyboard stuff
            keyboard = new KeyboardInput();
            keyboard.KeyBoardKeyPressed += new EventHandler<EventArgs>(keyboard_KeyBoardKeyPressed);
            keyboard.Run();

            //Mouse Stuff
            mouse = new MouseInput();
            mouse.MouseMoved += new EventHandler<EventArgs>(mouse_MouseMoved);
            mouse.Run();

            Application.Run();
        }


        #region Static Methods
        public static MachineEvents Instance
        {
            get 
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                            instance = new MachineEvents();
                    }
                }

                return instance;
            }
        }
        #endregion

        #region Properties
        public bool IsUserActive
        {
            get { return isUserActive; }
            set { isUserActive = value; }
        }

        public uint InactiveSeconds
        {
            get { return inactiveSeconds; }
            set { inactiveSeconds = value; }
        }


        public bool IsScreenSaverActive
        {
            get
            {
                return this.screenSaverState == ScreenSaverState.On;
            }
        }
        #endregion

        #region Events
        void keyboard_KeyBoardKeyPressed(object sender, EventArgs e)
        {
            lastActivityTime = DateTime.Now;
        }

        void mouse_MouseMoved(object sender, EventArgs e)
        {
            lastActivityTime = DateTime.Now;
        }


        /// <summary>
        /// On each tick the idle check runs before the screen saver poll, so UserIdleStateChanged
        /// fires before any screen saver event raised on the same tick.
        /// </summary>
        private void mTimer_Tick(object sender, EventArgs e)
        {
            this.HandleUserActivityInactivity();
            this.HandleScreenSaverActivity();
        }


        /// <summary>
        /// An event is raised only when the polled value differs from screenSaverPrevState. Any
        /// value other than 0 or 1, such as the -1 seed left unchanged, is logged and leaves both
        /// states as they were.
        /// </summary>
        private void HandleScreenSaverActivity()
        {
            int isActive = -1;    
            SystemParametersInfo(MachineEvents.SPI_GETSCREENSAVERRUNNING, 0, ref isActive, 0);

            if (isActive == 0)
            {
                //Screen saver OFF
                this.screenSaverState = ScreenSaverState.Off;
                if (this.screenSaverPrevState == ScreenSaverState.On)
                {
                    log.InfoFormat("Screen saver switched from ON to OFF at {0}", DateTime.Now);
                    this.screenSaverPrevState = ScreenSaverState.Off;
                    this.OnScreenSaverDeactivated(new EventArgs());
                }
            }
            else if (isActive == 1)
            {
                //Screen saver ON
                this.screenSaverState = ScreenSaverState.On;
                if (this.screenSaverPrevState == ScreenSaverState.Off)
                {
                    log.InfoFormat("Screen saver switched from OFF to ON at {0}", DateTime.Now);
                    this.screenSaverPrevState = ScreenSaverState.On;
                    this.OnScreenSaverActivated(new EventArgs());
                }
            }
            else
            {
                log.DebugFormat("Screen saver state unknown: {0}", isActive);
            }

        }

        public event EventHandler ScreenSaverActivated;
        protected virtual void OnScreenSaverActivated(EventArgs e)
        {
            EventHandler handler = ScreenSaverActivated;
            if (handler != null)
                handler(this, e);
        }

        public event EventHandler ScreenSaverDeactivated;
        protected virtual void OnScreenSaverDeactivated(EventArgs e)
        {
            EventHandler handler = ScreenSaverDeactivated;
            if (handler != null)
                handler(this, e);
        }







        /// <summary>
        /// Example with InactiveSeconds at 600: an active user whose last input was 601 seconds ago
        /// becomes inactive, and after input resumes the next tick sees a gap under 600 and flips
        /// back. A gap of exactly 600 matches neither branch. With 10-second ticks, a change can be
        /// noticed up to 10 seconds late. The stopwatch restarts on each flip, so the elapsed time
        /// logged measures the period that just ended.
        /// </summary>
        private void HandleUserActivityInactivity()
        {

            TimeSpan timeSinceLastActivity = DateTime.Now - this.lastActivityTime;
            log.DebugFormat("User idle time: {0}", timeSinceLastActivity);
                
            //check if we switch from active to inactive
            if (this.IsUserActive &&
                (timeSinceLastActivity > TimeSpan.FromSeconds(this.InactiveSeconds)))
            {
                this.IsUserActive = false;
                this.activityStopWatch.Stop();
                log.InfoFormat("User became Inactive: {0} after Activity period of: {1}", timeSinceLastActivity, this.activityStopWatch.Elapsed.ToString());
                //reset and restart
                this.activityStopWatch = Stopwatch.StartNew();
                this.OnUserIdleStateChanged(new EventArgs());

            }//check if we switch from inactive to active
            else if (!this.IsUserActive &&
                (timeSinceLastActivity < TimeSpan.FromSeconds(this.InactiveSeconds)))
            {
                this.IsUserActive = true;
                this.activityStopWatch.Stop();
                log.InfoFormat("User became Active: {0} after InActivity period of: {1}", timeSinceLastActivity, this.activityStopWatch.Elapsed.ToString());
                //reset and restart
                this.activityStopWatch = Stopwatch.StartNew();
                this.OnUserIdleStateChanged(new EventArgs());
            }

        }

        public event EventHandler UserIdleStateChanged;
        protected virtual void OnUserIdleStateChanged(EventArgs e)
        {
            EventHandler handler = UserIdleStateChanged;
            if (handler != null)
                handler(this, e);
        }
    
        private void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            if (e.Reason == SessionSwitchReason.SessionLock)
            {
                log.InfoFormat("Machine locked");
            }
            else if (e.Reason == SessionSwitchReason.SessionUnlock)
            {
                log.InfoFormat("Machine unlocked");
            }
            else
            {
                log.InfoFormat("Other System Event: {0}", e.Reason.ToString());
            }
        }

        #endregion
    }
}
