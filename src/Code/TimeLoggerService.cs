/*
 * Hosts the watcher as a Windows service. OnStart starts a one-minute timer and calls
 * Program.MainProcess, and OnStop stops the timer and calls Program.Stop. Each timer tick writes
 * an information entry with the current date and time to an event log.
 */
using System;
using System.ServiceProcess;
using System.Diagnostics;
using System.Timers;


namespace Lorraro.Watcher
{
    public class TimeLoggerService : ServiceBase
    {
        private Timer _timer;

        public TimeLoggerService()
        {
            _timer = new Timer(60000);
            _timer.Elapsed +=new ElapsedEventHandler(_timer_Elapsed);
        }

        /// <summary>
        /// Lets the same start and stop paths run outside the service host; OnStart receives null
        /// arguments.
        /// </summary>
        public void nonServiceStart()
        {
          OnStart(null);
        }

        public void nonServiceStop()
        {
          OnStop();
        }

        protected override void OnStart(string[] args)
        {
             CommonUtil.info("DesktopIrisService starting");
             _timer.Start();
              // MainProcess returns in service mode, which lets OnStart complete.
              Program.MainProcess();


        }

        protected override void OnStop()
        {
            _timer.Stop();
            Program.Stop();
        }
        protected override void OnContinue()
        {
            base.OnContinue();
        }
        protected override void OnPause()
        {
            base.OnPause();
        }
        protected override void OnShutdown()
        {
            base.OnShutdown();
        }

        protected void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            EventLog logger = new EventLog("ArcaneTimeLogger");
            string message = "Arcane Time:" + DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString();
            logger.Source = "ArcaneTimeLoggerService";
            logger.WriteEntry(message, EventLogEntryType.Information);
        }




    }
}
