/*
 * Runs the watcher: it builds a configuration, starts the background flush workers and one
 * file-system watcher per existing directory, and rebuilds everything when the property file
 * changes. Main hands control to the service host, or to MainProcess directly when serviceMode is
 * false. MainProcess runs bw_Main on a BackgroundWorker, which creates the Program, calls watch
 * and then polls in mainLoop. Changes found by mainLoop or by a watcher go through
 * checkForConfigurationChanges and restart, which stop the old workers and watchers and call watch
 * again.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.IO;
using System.Threading;
using Lorraro.Watcher;
using System.ComponentModel;
using System.Diagnostics;

namespace Lorraro.Watcher
{
    class Program : ServiceBase
    {
        private FullConfiguration fullConfiguration;
        private BackgroundService backgroundService;
        private List<SingleWatcher> watchers = new List<SingleWatcher>();
        public static Program singleton;
        private static Program program;
        public static bool serviceMode = true;
        public static bool shutdown = false;

        private static BackgroundWorker bw = new BackgroundWorker();

       

        private void watch()
        {
            CommonUtil.info("Will start watching:\n" + fullConfiguration.ToString());
            backgroundService = new BackgroundService();
            backgroundService.StartBackgroundService(fullConfiguration);
             List<WatchConfiguration> toWatch = fullConfiguration.Configurations;
             while (toWatch != null  && toWatch.Count > 0)
             {
                 toWatch = startSingleWatchers(toWatch);
                 CommonUtil.output("ToRedo: "+toWatch);
                 Thread.Sleep(5000);
             }
        }




        /// <summary>
        /// Returns the configurations whose directories do not exist yet, which watch retries every
        /// 5 s. Returns null when a property-file change was found and restart has already rebuilt
        /// everything, which ends the caller's loop.
        /// </summary>
        private List<WatchConfiguration> startSingleWatchers(List<WatchConfiguration> toStart)
        {
            List<WatchConfiguration> notFound= new List<WatchConfiguration>();
            foreach (WatchConfiguration watchConfiguration in toStart)
            {
                if (!watchConfiguration.Directory.Exists)
                {
                    if (checkForConfigurationChanges())
                        return null;

                    CommonUtil.output("This Directory not found: " + watchConfiguration.Directory + "; Will pause and re-check");
                    // DirectoryInfo caches Exists, so a fresh object is needed for the next check
                    // to see a directory created in the meantime.
                    watchConfiguration.Directory = new DirectoryInfo(watchConfiguration.Directory.FullName);
                    notFound.Add( watchConfiguration);
                }
                else
                {
                    CommonUtil.output("Directory found: " + watchConfiguration.Directory);
                    SingleWatcher sw = new SingleWatcher(fullConfiguration, watchConfiguration);
                    watchers.Add(sw);
                    sw.watch();
                }
            }
            return notFound;
        }

        public void restart(FullConfiguration newConfig)
        {
            // The lock serializes restarts from mainLoop and from watcher event threads. It is
            // reentrant, so a nested restart reached through watch on the same thread proceeds. It
            // is held for all of watch, including the wait for missing directories.
            lock(singleton)
            {
              // Null comes from CreateConfiguration when the file could not be parsed. The old
              // configuration and its LastWriteTime stay, so the next check tries again.
              if (newConfig == null)
                 return;

              CommonUtil.info("Stopping background service...");
              backgroundService.Stop();
              CommonUtil.info("Stopping watchers... ");
              Thread.Sleep(1000);

              foreach (SingleWatcher sw in watchers)
              {
                 sw.Stop();
              }
              CommonUtil.info("Restarting watchers...");
              Thread.Sleep(2000);

              watchers.Clear();
              SetConfiguration(newConfig);
              watch();
            }
        }

        /// <summary>
        /// Setting shutdown makes mainLoop return at its next wake-up, which ends bw_Main.
        /// </summary>
        private void ceaseOperations()
        {
            foreach (SingleWatcher sw in watchers)
            {
                sw.Stop();
            }
            backgroundService.Stop();
            shutdown = true;
        }

        static void Main()
        {
            CommonUtil.evt.Source = "DesktopIrisService";
            if (serviceMode)
            {
                // More than one user Service may run within the same process. To add
                // another service to this process, change the following line to
                // create a second service object.
                ServiceBase[] ServicesToRun = new ServiceBase[]  { new TimeLoggerService() };
                ServiceBase.Run(ServicesToRun);
            }
            else
            {
                CommonUtil.output("Non-Service Mode");
                MainProcess();
            }

        }

        public static void Stop()
        {
               program.ceaseOperations();
              // Only outside service mode is the process ended here, since MainProcess otherwise
              // blocks forever.
              if (!serviceMode)
              {
                  Environment.Exit(0);
              }

        }

        private static void mainLoop()
        {
              //Wait for exit prop
              while(true)
              {
                  // The shutdown flag is read only after each sleep, so a stop can take up to 6
                  // minutes as a service, or 1 minute otherwise, to be noticed.
                  if (serviceMode)
                     Thread.Sleep(360000); // 6 minutes
                  else
                     Thread.Sleep(60000);  // 1 mins

                  if (shutdown) return;

                  CommonUtil.output("Reading prop");

                  Thread.Sleep(1000);

                  program.checkForConfigurationChanges();


              }

        }

       




        public static void MainProcess()
        {
            bw.DoWork += new DoWorkEventHandler(bw_Main);
            bw.RunWorkerAsync();
            // Blocks forever outside service mode so that the process stays up. As a service it
            // returns, so OnStart can finish.
            if (!serviceMode)
            {
                while (true)
                {
                    Thread.Sleep(1000);
                }
            }
        }

        public static void bw_Main(object sender, DoWorkEventArgs e)
        {
            while (true)
            {
                try
                {
                    program = new Program();
                    singleton = program;
                    program.SetConfiguration(ConfigurationUtilities.CreateConfiguration());
                    TimeLoggerService timeLoggerService = new TimeLoggerService();
                    program.watch();
                    mainLoop();
                }
                catch (Exception ex)
                {
                    CommonUtil.error("Error: "+ex.Message+ "; will pause and restart");
                    CommonUtil.output(ex.StackTrace);
                    // After any exception, everything waits 10 minutes and starts again with a new
                    // Program. Only a normal return from mainLoop, which needs shutdown to be set,
                    // reaches the break.
                    shutdown = true;
                    Thread.Sleep(10 * 60 * 1000); // 10 minutes
                    shutdown = false;
                    continue;
                }
                break;
            }
        }


  
        public bool checkForConfigurationChanges()
        {
            if (!ConfigurationUtilities.isPropertyFileUpdated(fullConfiguration))
                return false;
         
            // The pause before reading gives a file still being written time to settle.
            Thread.Sleep(2500);  

            FullConfiguration newConfig = ConfigurationUtilities.CreateConfiguration();
            Thread.Sleep(2500);  

            // Returns true whenever the timestamp differed, even if restart ignored a null
            // configuration.
            this.restart(newConfig);
            return true;
        }

        private void SetConfiguration(FullConfiguration fullConfiguration)
        {
            this.fullConfiguration = fullConfiguration;
        }
    }
}
